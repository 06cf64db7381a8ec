using System;
using System.Collections.Generic;
using System.Diagnostics;
using QuaviVex.Core.Bots;

namespace QuaviVex.Core.Net
{
    /// <summary>
    /// A joining player's end of a netted game.
    /// 
    /// Deliberately small: it holds the last <see cref="PlayerView"/> it was
    /// sent, a log of events to replay against it, and one pending error.
    /// </summary>
    public sealed class RemoteClient
    {
        private readonly Action<byte[]> send;
        private readonly IReadOnlyList<CardDef> catalog;

        private readonly List<GameEvent> pendingEvents = new List<GameEvent>();

        public string Name { get; }
        public string Token { get; }
        public bool Welcomed { get; private set; }
        public string RefusedReason { get; private set; }
        public PlayerView View { get; private set; }
        public string LastError { get; private set; }
        public int ErrorSerial { get; private set; }
        public IReadOnlyList<string> LobbyNames { get; private set; } = Array.Empty<string>();
        public IReadOnlyCollection<int> AwayPlayers { get; private set; } = new HashSet<int>();
        public VoiceChannels Voice { get; private set; } = VoiceChannels.Off;
        public int ClockActor { get; private set; } = -1;
        private readonly Stopwatch clockWatch = new Stopwatch();
        /// <summary>Seconds left on the timer, ticking locally between the host's resends.</summary>
        public float ClockRemaining
            => ClockActor < 0 ? 0f : Math.Max(0f, clockSeconds - (float)clockWatch.Elapsed.TotalSeconds);
        private float clockSeconds;

        /// <summary>True once the connection to the host has dropped.</summary>
        public bool HostLost { get; private set; }

        /// <summary>
        /// VoiceChanged is raised only if voice was actually on.
        /// </summary>
        public void MarkHostLost()
        {
            HostLost = true;
            if (Voice.On) { Voice = VoiceChannels.Off; VoiceChanged?.Invoke(Voice); }
            Changed?.Invoke();
        }

        public event Action Changed;
        public event Action<int, int> EmoteReceived;
        public event Action<string> NoticeReceived;
        public event Action<VoiceChannels> VoiceChanged;

        /// <summary>True once the game has started.</summary>
        public bool GameStarted { get; private set; }

        /// <summary>
        /// The game this client thinks it is in.
        /// 
        /// A <see cref="RemoteClient"/> sees every lobby broadcast the host
        /// makes; when the number changes, the local view of the previous
        /// game is dropped.
        /// </summary>
        public int GameNumber { get; private set; }

        /// <summary>Send an emote from the fixed wheel.</summary>
        public void SendEmote(int phrase) => send(NetCodec.Build(MessageType.EmoteRequest, w => { w.Write(phrase); }));

        /// <summary>
        /// Replaced wholesale, never mutated, so a Profiles reference taken earlier keeps showing
        /// the old set.
        /// </summary>
        private Dictionary<int, PublicProfile> profiles = new Dictionary<int, PublicProfile>();
        public IReadOnlyDictionary<int, PublicProfile> Profiles => profiles;

        private PublicProfile ownProfile;
        private string sentFingerprint;

        /// <summary>
        /// Hand over our cosmetic profile.  May be called before the host has
        /// welcomed us: it is sent as soon as the welcome arrives.
        /// </summary>
        public void SetProfile(PublicProfile profile)
        {
            // The same instance already sent is skipped. Anything else goes to SendProfile, which
            // still skips an unchanged fingerprint.
            if (profile == ownProfile && sentFingerprint != null) return;
            ownProfile = profile;
            SendProfile();
        }

        private void SendProfile()
        {
            // Before the welcome the profile is only stored. The Welcome handler sends it.
            if (ownProfile == null || !Welcomed) return;
            string print = ownProfile.Fingerprint();
            if (print == sentFingerprint) return;        // unchanged: nothing to resend
            sentFingerprint = print;
            var p = ownProfile;
            send(NetCodec.Build(MessageType.Profile, w => p.Write(w)));
        }

        public RemoteClient(Action<byte[]> send, string name, string token = null,
                            IReadOnlyList<CardDef> catalog = null)
        {
            this.send = send ?? throw new ArgumentNullException(nameof(send));
            // The card list must match the host's, or snapshots fail with unknown-card errors.
            this.catalog = catalog ?? CardCatalog.Default;
            Name = name;
            // Without a token, each client makes a fresh one: 32 hex digits.
            Token = string.IsNullOrEmpty(token) ? Guid.NewGuid().ToString("N") : token;
        }

        public void SayHello() => send(NetCodec.Build(MessageType.Hello,
            w =>
            {
                // Hello layout: protocol version, name, token.
                w.Write(NetCodec.ProtocolVersion);
                w.Write(Name ?? "");
                w.Write(Token);
            }));

        public void OnMessage(byte[] data)
        {
            // An empty message is ignored, because Peek would throw on it.
            if (data == null || data.Length == 0) return;
            using (var r = NetCodec.Open(data))
            {
                var type = NetCodec.Peek(data);
                switch (type)
                {
                    case MessageType.Welcome:
                        r.ReadInt32(); r.ReadInt32(); // protocol version, player id — unused here
                        Welcomed = true;
                        // Forces a resend after every welcome, even if this fingerprint was sent
                        // before.
                        sentFingerprint = null;
                        SendProfile();               // the host may not have had it yet
                        break;

                    case MessageType.Profiles:
                    {
                        int n = r.ReadInt32();
                        // Built aside and swapped in only once fully read, so a message that
                        // throws midway leaves the old profiles in place.
                        var fresh = new Dictionary<int, PublicProfile>();
                        for (int i = 0; i < n; i++)
                        {
                            int id = r.ReadInt32();
                            fresh[id] = PublicProfile.Read(r);
                        }
                        profiles = fresh;
                        break;
                    }

                    case MessageType.Refused:
                        RefusedReason = r.ReadString();
                        break;

                    case MessageType.Rejected:
                        LastError = r.ReadString();
                        // Bumped on every rejection, so two identical messages in a row can still
                        // be told apart.
                        ErrorSerial++;
                        break;

                    case MessageType.Lobby:
                    {
                        GameStarted = r.ReadBoolean();
                        int n = r.ReadInt32();
                        var names = new List<string>(
                            (int)Math.Max(0L, Math.Min(n, r.BaseStream.Length - r.BaseStream.Position)));
                        for (int i = 0; i < n; i++) names.Add(r.ReadString());
                        LobbyNames = names;
                        // The game number follows the names on the wire.
                        int newGame = r.ReadInt32();
                        int nAway = r.ReadInt32();
                        var away = new HashSet<int>();
                        for (int i = 0; i < nAway; i++) away.Add(r.ReadInt32());
                        AwayPlayers = away;
                        // A NEW game must reset the local view: a stale
                        // PlayerView from the previous deal would otherwise be
                        // shown as if it were this game's.
                        if (newGame != GameNumber)
                        {
                            GameNumber = newGame;
                            View = null;
                            pendingEvents.Clear();
                            ClockActor = -1;
                            profiles = new Dictionary<int, PublicProfile>();   // a new table may seat different players
                        }
                        break;
                    }

                    case MessageType.Snapshot:
                    {
                        // An unknown card throws here, leaving View and the pending events
                        // untouched.
                        var (view, events) = NetCodec.DecodeSnapshot(r, catalog);
                        View = view;
                        GameStarted = true;
                        // Events accumulate until FetchNewEvents takes them.
                        pendingEvents.AddRange(events);
                        break;
                    }

                    case MessageType.Emote:
                    {
                        int actor = r.ReadInt32();
                        int phrase = r.ReadInt32();
                        EmoteReceived?.Invoke(actor, phrase);
                        break;
                    }

                    case MessageType.Notice:
                        NoticeReceived?.Invoke(r.ReadString());
                        break;

                    case MessageType.Clock:
                        ClockActor = r.ReadInt32();
                        clockSeconds = r.ReadSingle();
                        // The restarted watch makes ClockRemaining count down from this value.
                        clockWatch.Restart();
                        break;

                    case MessageType.Voice:
                    {
                        var channels = VoiceChannels.Decode(r);
                        // An undecodable voice message leaves the current channels as they are.
                        if (channels == null) break;
                        Voice = channels;
                        VoiceChanged?.Invoke(channels);
                        break;
                    }
                }
            }
            // Raised after every message of any type. It is not raised if decoding throws.
            Changed?.Invoke();
        }

        public List<GameEvent> FetchNewEvents()
        {
            // The list is copied and then cleared, so each event is handed out once.
            var list = new List<GameEvent>(pendingEvents);
            pendingEvents.Clear();
            return list;
        }

        public void ClearError() => LastError = null;

        /// <summary>Fire and forget: a refusal arrives later as a Rejected message.</summary>
        public ActionResult Send(BotCommand command)
        {
            // Refused until a snapshot arrives. A new game resets View, so commands are also
            // refused between games.
            if (View == null) return ActionResult.Fail("The game hasn't started yet.");
            LastError = null;
            send(NetCodec.EncodeCommand(command));
            return ActionResult.Ok;
        }
    }

    /// <summary>
    /// A host and its guests wired together in one process, no sockets.
    /// 
    /// Everything is queued rather than delivered inline, so the host never
    /// gets re-entered from inside its own send call.  Like over a socket,
    /// messages arrive one at a time, in order, between calls it returned from.
    /// </summary>
    public sealed class LoopbackNetwork
    {
        public HostSession Host { get; }

        /// <summary>
        /// toHost true means a client-to-host message. The id names the client either way.
        /// </summary>
        private readonly Queue<(bool toHost, ulong id, byte[] data)> queue
            = new Queue<(bool, ulong, byte[])>();

        private readonly Dictionary<ulong, RemoteClient> clients = new Dictionary<ulong, RemoteClient>();
        private ulong nextId = 1;
        public long BytesToClients { get; private set; }

        public LoopbackNetwork()
        {
            // Host sends are only queued, so the host is never re-entered from its own send.
            Host = new HostSession((id, data) => queue.Enqueue((false, id, data)));
        }

        /// <summary>Connect a new player and let the host greet it.</summary>
        public (ulong id, RemoteClient client) Connect(string name, string token = null)
        {
            // IDs start at 1 and are never reused.
            ulong id = nextId++;
            var client = new RemoteClient(data => queue.Enqueue((true, id, data)), name, token);
            clients[id] = client;
            // Must exist before Pump, which adds to this list without checking for it.
            SentToClient[id] = new List<byte[]>();
            // The host learns of the connection before the client's Hello is queued.
            Host.OnConnected(id);
            client.SayHello();
            // Delivers everything, including the host's replies to the Hello.
            Pump();
            return (id, client);
        }

        public void Disconnect(ulong id)
        {
            // Removed first, so anything still queued to or from this client is dropped during the
            // pump.
            clients.Remove(id);
            Host.OnDisconnected(id);
            Pump();
        }

        /// <summary>
        /// Entries stay here after Disconnect.
        /// </summary>
        public Dictionary<ulong, System.Collections.Generic.List<byte[]>> SentToClient { get; }
            = new Dictionary<ulong, System.Collections.Generic.List<byte[]>>();

        public void Pump()
        {
            // Runs until empty, including messages that handlers enqueue during the pump.
            while (queue.Count > 0)
            {
                var (toHost, id, data) = queue.Dequeue();
                if (toHost)
                {
                    if (clients.ContainsKey(id)) Host.OnMessage(id, data);
                }
                else if (clients.TryGetValue(id, out var c))
                {
                    // Counted only when actually delivered to a connected client.
                    BytesToClients += data.Length;
                    SentToClient[id].Add(data);
                    c.OnMessage(data);
                }
            }
        }
    }
}
