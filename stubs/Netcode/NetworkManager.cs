// Stand-in for Unity Netcode for GameObjects' NetworkManager and named messages (not the real
// package): a small working replacement that carries named messages over TCP on 127.0.0.1.
// Sockets are read only in Update, on the main thread, before every other behaviour's Update
// (as Netcode handles incoming messages at the start of the frame). Wire format: frames of
// [int32 length][byte kind][body], little-endian; kind 0 = approval (body: the ulong client id the
// host gives the new client), kind 1 = named message (body: uint16 name length, UTF-8 name, payload).
// The host's own player is ClientId 0 and never crosses the wire; remote clients get 1, 2, …
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>TCP is reliable and ordered, so every value is carried alike.</summary>
    public enum NetworkDelivery { ReliableSequenced = 3, ReliableFragmentedSequenced }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        /// <summary>The stand-in approves every connection (as with this set false).</summary>
        public bool ConnectionApproval;
    }

    /// <summary>Base of the transports; the stand-in's only one is UnityTransport.</summary>
    public abstract class NetworkTransport : MonoBehaviour
    {
        /// <summary>Stand-in only: where to listen or connect, or null (with a reason) when the data is unusable.</summary>
        internal abstract IPEndPoint StandInEndpoint(bool listen, out string error);
    }

    [DefaultExecutionOrder(-10000)]
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        const int MaxFrame = 64 << 20;
        const double ApprovalTimeoutSeconds = 10;

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        sealed class Peer
        {
            public ulong Id;
            public Socket Socket;
            public byte[] Buffer = new byte[8192];
            public int Count;
            public bool Broken;
            public readonly Queue<byte[]> Inbox = new Queue<byte[]>();
        }

        bool isServer, approved;
        int session;                        // bumped by every start and stop, so a handler that stops us ends the frame's work
        ulong nextClientId;
        TcpListener listener;
        Task connecting;                    // the client's pending connect
        Stopwatch sinceStart;
        readonly List<Peer> peers = new List<Peer>();   // host: the remote clients; client: the server
        readonly Queue<(string name, byte[] payload)> toSelf = new Queue<(string, byte[])>();

        public bool StartHost()
        {
            if (!CanStart(out var endpoint, true)) return false;
            var l = new TcpListener(endpoint);
            try { l.Start(); }
            catch (SocketException e)
            {
                UnityEngine.Debug.LogWarning($"[Netcode] Server failed to bind to {endpoint}: {e.Message}");
                return false;
            }
            Begin(server: true);
            listener = l;
            nextClientId = 1;
            Raise(OnClientConnectedCallback, LocalClientId);
            return true;
        }

        public bool StartClient()
        {
            if (!CanStart(out var endpoint, false)) return false;
            Begin(server: false);
            var socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            peers.Add(new Peer { Id = ServerClientId, Socket = socket });
            if (!IPAddress.IsLoopback(endpoint.Address))
                UnityEngine.Debug.LogWarning($"[Netcode] The stand-in connects on this machine only; {endpoint} is out of reach.");
            try
            {
                connecting = IPAddress.IsLoopback(endpoint.Address) ? socket.ConnectAsync(endpoint)
                    : Task.FromException(new SocketException((int)SocketError.NetworkUnreachable));
            }
            catch (SocketException e) { connecting = Task.FromException(e); }
            return true;
        }

        bool CanStart(out IPEndPoint endpoint, bool listen)
        {
            endpoint = null;
            if (IsListening) { UnityEngine.Debug.LogWarning("[Netcode] Already running: shut down first."); return false; }
            if (NetworkConfig?.NetworkTransport == null) { UnityEngine.Debug.LogError("[Netcode] No transport is set in NetworkConfig."); return false; }
            endpoint = NetworkConfig.NetworkTransport.StandInEndpoint(listen, out string error);
            if (endpoint == null) UnityEngine.Debug.LogError("[Netcode] " + error);
            return endpoint != null;
        }

        void Begin(bool server)
        {
            session++;
            isServer = server;
            approved = server;
            LocalClientId = ServerClientId;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            sinceStart = Stopwatch.StartNew();
        }

        /// <summary>Stops at once: sockets closed, CustomMessagingManager gone. Raises no callbacks.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            session++;
            foreach (var p in peers) Close(p.Socket);
            peers.Clear();
            toSelf.Clear();
            listener?.Stop();
            listener = null;
            connecting = null;
            IsListening = false;
            isServer = false;
            CustomMessagingManager = null;
        }

        private void OnDestroy() => Shutdown();

        static void Close(Socket s)
        {
            // Reading what is left first lets the peer see an orderly close rather than a reset.
            try { var scrap = new byte[4096]; while (s.Connected && s.Available > 0) s.Receive(scrap); s.Shutdown(SocketShutdown.Both); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
            s.Close();
        }

        static void Configure(Socket s) { s.NoDelay = true; s.SendTimeout = 5000; }

        void Raise(Action<ulong> callback, ulong clientId)
        {
            try { callback?.Invoke(clientId); }
            catch (Exception e) { UnityEngine.Debug.LogError(e.ToString()); }
        }

        private void Update()
        {
            if (!IsListening) return;
            int sessionAtStart = session;
            if (!isServer && !approved && !ClientConnecting()) return;
            while (listener != null && listener.Pending())
            {
                var peer = new Peer { Id = nextClientId++, Socket = listener.AcceptSocket() };
                Configure(peer.Socket);
                peers.Add(peer);
                var approval = new byte[8];
                BinaryPrimitives.WriteUInt64LittleEndian(approval, peer.Id);
                Write(peer, 0, approval);
                Raise(OnClientConnectedCallback, peer.Id);
                if (sessionAtStart != session) return;
            }
            for (int n = toSelf.Count; n > 0; n--)
            {
                var (name, payload) = toSelf.Dequeue();
                Deliver(name, ServerClientId, payload);
                if (sessionAtStart != session) return;
            }
            foreach (var peer in peers.ToArray())
            {
                bool open = Receive(peer);
                while (open && peer.Inbox.Count > 0)
                {
                    open = Dispatch(peer, peer.Inbox.Dequeue());
                    if (sessionAtStart != session) return;
                }
                if (!open) { Drop(peer); if (sessionAtStart != session) return; }
            }
        }

        // Client before approval: false once the connection has failed (and was reported).
        bool ClientConnecting()
        {
            if (connecting != null && connecting.IsCompleted)
            {
                if (!connecting.IsCompletedSuccessfully)
                { UnityEngine.Debug.Log("[Netcode] Connection failed: " + connecting.Exception?.InnerException?.Message); Drop(peers[0]); return false; }
                Configure(peers[0].Socket);
                connecting = null;
            }
            if (sinceStart.Elapsed.TotalSeconds <= ApprovalTimeoutSeconds) return connecting == null;
            UnityEngine.Debug.LogWarning("[Netcode] The server did not approve the connection in time.");
            Drop(peers[0]);
            return false;
        }

        // A dropped connection: on the host a remote client left; on a client the server is gone,
        // which stops this manager and reports the client's own id (ServerClientId before approval).
        void Drop(Peer peer)
        {
            if (!isServer)
            {
                ulong own = LocalClientId;
                Shutdown();
                Raise(OnClientDisconnectCallback, own);
                return;
            }
            peers.Remove(peer);
            Close(peer.Socket);
            Raise(OnClientDisconnectCallback, peer.Id);
        }

        // Reads what has arrived into whole frames; false when the connection is closed or broken.
        bool Receive(Peer p)
        {
            if (p.Broken) return false;
            try
            {
                while (p.Socket.Available > 0)
                {
                    if (p.Buffer.Length - p.Count < 4096) Array.Resize(ref p.Buffer, p.Buffer.Length * 2);
                    int got = p.Socket.Receive(p.Buffer, p.Count, p.Buffer.Length - p.Count, SocketFlags.None);
                    if (got == 0) return false;
                    p.Count += got;
                    int start = 0;
                    while (p.Count - start >= 4)
                    {
                        int length = BinaryPrimitives.ReadInt32LittleEndian(p.Buffer.AsSpan(start));
                        if (length < 1 || length > MaxFrame) return false;
                        if (p.Count - start - 4 < length) break;
                        p.Inbox.Enqueue(p.Buffer.AsSpan(start + 4, length).ToArray());
                        start += 4 + length;
                    }
                    Buffer.BlockCopy(p.Buffer, start, p.Buffer, 0, p.Count - start);
                    p.Count -= start;
                }
                return !(p.Socket.Poll(0, SelectMode.SelectRead) && p.Socket.Available == 0);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { return false; }
        }

        // One frame from a peer; false when it breaks the protocol.
        bool Dispatch(Peer peer, byte[] frame)
        {
            var body = frame.AsSpan(1);
            if (frame[0] == 0 && !isServer && !approved && body.Length == 8)
            {
                approved = true;
                LocalClientId = BinaryPrimitives.ReadUInt64LittleEndian(body);
                Raise(OnClientConnectedCallback, LocalClientId);
                return true;
            }
            if (frame[0] != 1 || !approved || body.Length < 2) return false;
            int nameLength = BinaryPrimitives.ReadUInt16LittleEndian(body);
            if (body.Length < 2 + nameLength) return false;
            Deliver(Encoding.UTF8.GetString(body.Slice(2, nameLength)), peer.Id, body.Slice(2 + nameLength).ToArray());
            return true;
        }

        void Deliver(string name, ulong sender, byte[] payload)
        {
            if (CustomMessagingManager == null || !CustomMessagingManager.TryGetHandler(name, out var handler)) return;
            try { handler(sender, new FastBufferReader(payload)); }
            catch (Exception e) { UnityEngine.Debug.LogError(e.ToString()); }
        }

        internal void SendNamed(CustomMessagingManager from, string name, ulong clientId, byte[] payload)
        {
            if (!IsListening || from != CustomMessagingManager) return;
            if (isServer && clientId == LocalClientId) { toSelf.Enqueue((name, payload)); return; }
            if (!isServer && clientId != ServerClientId)
            { UnityEngine.Debug.LogError("[Netcode] A client can send named messages only to the server."); return; }
            if (!approved) { UnityEngine.Debug.LogWarning($"[Netcode] Not connected yet: '{name}' was dropped."); return; }
            var peer = peers.Find(p => p.Id == clientId);
            if (peer == null) return; // that client is gone
            byte[] nameBytes = Encoding.UTF8.GetBytes(name);
            var body = new byte[2 + nameBytes.Length + payload.Length];
            BinaryPrimitives.WriteUInt16LittleEndian(body, checked((ushort)nameBytes.Length));
            nameBytes.CopyTo(body, 2);
            payload.CopyTo(body, 2 + nameBytes.Length);
            Write(peer, 1, body);
        }

        // Sends one frame; a failure marks the peer broken, and the next Update drops it.
        static void Write(Peer peer, byte kind, byte[] body)
        {
            if (peer.Broken) return;
            var frame = new byte[5 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, 1 + body.Length);
            frame[4] = kind;
            body.CopyTo(frame, 5);
            try { peer.Socket.Send(frame); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { peer.Broken = true; }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        /// <summary>Registers (or replaces) the handler for a message name.</summary>
        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>Sends the writer's bytes; a client sends only to ServerClientId, the host to any client id (itself included).</summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream,
                                     NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => manager.SendNamed(this, messageName, clientId, messageStream.ToArray());

        internal bool TryGetHandler(string name, out HandleNamedMessageDelegate handler) => handlers.TryGetValue(name, out handler);
    }
}
