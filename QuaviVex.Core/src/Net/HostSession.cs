using System;
using System.Collections.Generic;
using System.Linq;
using QuaviVex.Core.Bots;

namespace QuaviVex.Core.Net
{
    /// <summary>
    /// The server's brain: a <see cref="Game"/> plus its table.
    ///
    /// It speaks bytes, with no transport inside.  Whatever carries
    /// those bytes reports who connected, who disconnected and what
    /// arrived, and is handed what to send to whom.
    ///
    /// A seat someone does not claim is a bot.  So is a seat whose
    /// player has left: the game keeps its shape, and the person is
    /// welcomed back where they were.
    /// </summary>
    public sealed class HostSession
    {
        public Game Game { get; private set; }

        // Marks a bot's name.
        private const string BotSuffix = " (bot)";

        // Taken the first time a game fills, and kept: every later
        // full game then calls the same names, whoever played them.
        private bool botsNamed;

        /// <summary>How long one may presume on the turn. Zero is forever.</summary>
        public float TurnTimeout { get; set; }

        /// <summary>And on an answer someone is waiting for.</summary>
        public float ResponseTimeout { get; set; }

        private readonly List<Member> members = new List<Member>();
        private readonly Dictionary<int, Bots.BotSeat> bots = new Dictionary<int, Bots.BotSeat>();
        private readonly Action<ulong, byte[]> send;

        /// <summary>Seconds a bot takes: thinking, and reaching for the pen.</summary>
        public float BotDelay { get; set; } = 0.9f;
        private float botTimer;

        // Seconds this host has been running, for the reaction cooldowns.
        private double clock;

        // How long someone is charged for, and what of – see TickClock.
        private int clockActor = -1;
        private int clockEvents = -1;
        private float clockLeft;

        /// <summary>
        /// Seconds one seat gets to choose, before the lot is drawn for
        /// it.  Zero waits as long as it takes – the choosing has no
        /// turn clock to run, so without this one seat that keeps
        /// rerolling holds every table to it.
        /// </summary>
        public float ChoiceTimeout { get; set; }
        private float choiceLeft;

        // Whether the high-noon opening has been shown, and how long it
        // is still being held.
        private bool noonSeen;
        private float noonHold;

        /// <summary>
        /// How long to sit with the verdict before the ground moves –
        /// long enough to take in who won the judging, without being
        /// long enough to be the game.
        /// </summary>
        public float NoonIntroSeconds { get; set; } = 13f;

        /// <summary>
        /// How long a bot keeps a seat held, once the challenge is
        /// offered – long enough for the player being judged to
        /// answer, without turning the opening of every game into a
        /// wait.  It answers all the same if nobody does.
        /// </summary>
        public float NoonBotWait { get; set; } = 2.6f;

        // The seats the bots were dealt, to be named once the game fills.
        private System.Collections.Generic.List<int> botIds = new System.Collections.Generic.List<int>();

        // How many games this table has dealt, and the settings of the
        // last one – so a rematch is dealt the same way.
        private int gameNumber;
        private GameConfig lastConfig;

        // The game's seed, kept for the bots it seats.
        private int seed;
        private int sleeveCursor;   // the events the bots last reacted to
        private int shopCursor;     // and the events they last shopped at

        /// <summary>First reaction only the dead may send, and only to the dead.</summary>
        public const int GhostBase = 32;

        /// <summary>First haunting: sent by the dead, seen by everyone.</summary>
        public const int HauntBase = 64;

        /// <summary>How many hauntings there are.</summary>
        public const int HauntKinds = 4;

        /// <summary>Seconds between two hauntings from one player.</summary>
        public const double HauntCooldown = 30d;
        private float reactTimer;

        /// <summary>
        /// Raised whenever the lobby is sent out again.
        /// </summary>
        public event Action LobbyChanged;

        public int MaxPlayers => 7;
        public IReadOnlyList<Member> Members => members;

        /// <summary>
        /// Whether people at the table hear one another.  Changing it
        /// tells everyone connected their channels again.
        /// </summary>
        public bool VoiceEnabled
        {
            get => voiceEnabled;
            // Setting the same value does nothing and sends nothing.
            set { if (voiceEnabled == value) return; voiceEnabled = value; SyncVoice(); }
        }
        private bool voiceEnabled = true;
        private readonly string saloonChannel = VoiceChannels.NewName();
        private readonly System.Collections.Generic.Dictionary<VoiceRoom, string> voiceNames
            = new System.Collections.Generic.Dictionary<VoiceRoom, string>();

        /// <summary>
        /// A channel name for a room, made on first need and kept for
        /// the life of its table.
        /// </summary>
        private string VoiceName(VoiceRoom room) =>
            room == VoiceRoom.Saloon ? saloonChannel
            : voiceNames.GetValueOrDefault(room) ?? (voiceNames[room] = VoiceChannels.NewName());

        /// <summary>
        /// A member without a seat gets voice rules as if there were no game.
        /// </summary>
        public VoiceChannels VoiceFor(Member m) =>
            VoiceChannels.From(VoiceRules.For(m.PlayerId >= 0 ? Game : null, m.PlayerId, voiceEnabled), VoiceName);

        private void SyncVoice()
        {
            foreach (var m in members)
            {
                if (!m.Connected) continue;
                var voice = VoiceFor(m);
                var mark = voice.Fingerprint();
                // Sent only on change. Clearing VoiceSent, as a rejoin does, forces a resend.
                if (mark == m.VoiceSent) continue;
                m.VoiceSent = mark;
                send(m.ClientId, voice.Encode());
            }
        }

        /// <summary>
        /// How close together one player may send reactions.  A button
        /// that fires a packet per click is a way to flood everyone
        /// else's client.
        /// </summary>
        public float EmoteCooldown { get; set; } = 1.5f;

        /// <summary>
        /// One member: who is at this table, and whether they are there.
        /// Seats and connections are not the same thing – a seat survives
        /// its player, which is what lets someone rejoin one.
        /// </summary>
        public sealed class Member
        {
            public ulong ClientId;
            public string Name;
            public string Token;
            public bool Connected;
            internal int EventCursor;   // how much of this one has been sent
            internal bool Greeted;
            /// <summary>What they chose to show of themselves last.</summary>
            public PublicProfile Profile;
            internal string VoiceSent;   // what they were last told – to send it only on change
            public int PlayerId = -1;   // -1: no seat, and the host deals one
            internal double LastEmote = -100;
            internal double LastHaunt = -100;
        }

        public HostSession(Action<ulong, byte[]> send)
        {
            // A host that cannot send has nothing to do, so a null sender is refused at
            // construction.
            this.send = send ?? throw new ArgumentNullException(nameof(send));
        }

        public void OnConnected(ulong clientId) { }

        public void OnDisconnected(ulong clientId)
        {
            // Only the live connection for this client id counts. A stale seat with the same id is
            // left alone.
            var m = members.FirstOrDefault(x => x.ClientId == clientId && x.Connected);
            if (m == null) return;
            m.Connected = false;

            if (Game == null)
            {
                // Before a deal, a leaver has no seat to keep, so the member is dropped entirely.
                members.Remove(m);              // nothing durable happened
            }
            else if (m.PlayerId >= 0)
            {
                // The game keeps the seat, and a bot plays it until its
                // human returns.  Same shape as turning a bot off.
                bots[m.PlayerId] = NewBot(m.PlayerId);
                if (Game.Phase != Phase.GameOver)
                    Notice(Loc.Pack("{0} lost the connection – a bot plays for them until they return.", m.Name));
            }
            BroadcastLobby();
        }

        /// <summary>
        /// Handle one client message.  Every byte from a client is
        /// suspect: nothing is trusted beyond its shape, and the Game
        /// gets the last word on whether it is legal.
        /// </summary>
        public void OnMessage(ulong clientId, byte[] data)
        {
            // An empty message has no type to read and is ignored.
            if (data == null || data.Length == 0) return;
            using (var r = NetCodec.Open(data))
            {
                var type = NetCodec.Peek(data);

                switch (type)
                {
                    case MessageType.Hello:
                        HandleHello(clientId, r.ReadInt32(), r.ReadString(), r.ReadString());
                        break;
                    case MessageType.Command:
                        HandleCommand(clientId, NetCodec.DecodeCommand(r));
                        break;
                    case MessageType.EmoteRequest:
                        HandleEmote(clientId, r.ReadInt32());
                        break;
                    case MessageType.Profile:
                        HandleProfile(clientId, r);
                        break;
                    default: return;            // unknown: ignored, not fatal
                }
            }
        }

        private void HandleHello(ulong clientId, int version, string name, string token)
        {
            if (version != NetCodec.ProtocolVersion)
            {
                Refuse(clientId, $"Different game version (host {NetCodec.ProtocolVersion}, you {version}).");
                return;
            }
            // A blank name becomes "Player", and any name is trimmed and cut to 16 characters.
            name = string.IsNullOrWhiteSpace(name) ? "Player" : name.Trim();
            if (name.Length > 16) name = name.Substring(0, 16);

            // Coming back, and these are the names this host calls bots
            // now: asking for your name to be changed to it is a way of
            // coming back that nobody intends and nobody cannot do.
            if (botsNamed && BotNames.In(name))
            {
                Refuse(clientId, $"\"{name}\" is a name the host gives its bots – choose another.");
                return;
            }

            // Only a disconnected seat can be reclaimed, and only by its exact token.
            var seat = members.FirstOrDefault(x => !x.Connected && x.Token == token);
            if (seat != null)
            {
                // That match is the whole of it: reclaiming a seat is
                // handing over a capability, which is why the token
                // leaves its owner only inside that message.  Even a
                // wrong guess only took over a disconnected seat, and
                // the seat comes back in the state it left.
                seat.ClientId = clientId;
                seat.Connected = true;
                // The cursor starts at the current event count and Greeted is cleared, so the next
                // Flush sends a full view but none of the events before the return.
                seat.EventCursor = Game?.Events.Count ?? 0;  // nothing before, it watches on
                seat.Greeted = false;   // they may not even have kept the state
                seat.VoiceSent = null;
                if (seat.PlayerId >= 0)
                {
                    bots.Remove(seat.PlayerId);
                    if (Game != null && Game.Phase != Phase.GameOver)
                        Notice(Loc.Pack("{0} is back at the table.", seat.Name));
                    // Clearing the clock owner makes TickClock treat the turn as new and broadcast
                    // the clock again, so the returning client gets a running clock.
                    clockActor = -1;    // a fresh clock is owed to anyone watching it
                }
            }
            else
            {
                // New arrivals are refused once a game runs, when seven are connected, or when
                // their token is already connected.
                if (Game != null) { Refuse(clientId, "The game is already running."); return; }
                if (members.Count(x => x.Connected) >= MaxPlayers) { Refuse(clientId, "The table is full."); return; }
                if (members.Any(x => x.Token == token && x.Connected)) { Refuse(clientId, "This player is already connected."); return; }
                members.Add(new Member { ClientId = clientId, Name = name, Token = token, Connected = true });
            }

            // Both branches above leave a connected member with this client id, so First always
            // finds one.
            var me = members.First(x => x.ClientId == clientId && x.Connected);
            send(clientId, NetCodec.Build(MessageType.Welcome,
                w => { w.Write(NetCodec.ProtocolVersion); w.Write(me.PlayerId); }));
            BroadcastLobby();
            if (Game != null) BroadcastProfiles();
            Flush();
        }

        private void HandleProfile(ulong clientId, System.IO.BinaryReader r)
        {
            var m = members.FirstOrDefault(x => x.ClientId == clientId && x.Connected);
            if (m == null) return;
            PublicProfile profile;
            // A profile that fails to parse is dropped without a reply.
            try { profile = PublicProfile.Read(r); } catch (Exception) { return; }
            // An unchanged profile is not sent out again.
            if (m.Profile != null && m.Profile.Fingerprint() == profile.Fingerprint()) return;
            m.Profile = profile;
            BroadcastProfiles();
        }

        private void BroadcastProfiles()
        {
            // Only seated members who have sent a profile are listed.
            var seated = members.Where(x => x.PlayerId >= 0 && x.Profile != null).ToList();
            var message = NetCodec.Build(MessageType.Profiles, w =>
            {
                w.Write(seated.Count);
                foreach (var x in seated) { w.Write(x.PlayerId); x.Profile.Write(w); }
            });
            Broadcast(message);
        }

        private void Refuse(ulong clientId, string reason) =>
            send(clientId, NetCodec.Build(MessageType.Refused, w => w.Write(reason)));

        private void BroadcastLobby()
        {
            var connected = members.Where(x => x.Connected).ToList();
            // Seats still to be reclaimed belong to no one for now: the
            // second number in a lobby is who has left, not who plays a
            // bot.
            var away = Game == null
                ? new System.Collections.Generic.List<int>()
                : members.Where(x => !x.Connected && x.PlayerId >= 0).Select(x => x.PlayerId).ToList();
            var message = NetCodec.Build(MessageType.Lobby, w =>
            {
                w.Write(Game != null);
                w.Write(connected.Count);
                foreach (var m in connected) w.Write(m.Name);
                w.Write(gameNumber);
                w.Write(away.Count);
                foreach (var seat in away) w.Write(seat);
            });
            // The lobby goes only to connected members, and listeners hear of it after it is sent.
            foreach (var m in connected) send(m.ClientId, message);
            SyncVoice();
            LobbyChanged?.Invoke();
        }

        /// <summary>
        /// Deal again for everyone still connected, with as many seats
        /// and the same settings as the game that just ended.
        /// </summary>
        public ActionResult Rematch(int gameSeed)
        {
            if (Game == null || Game.Phase != Phase.GameOver)
                return ActionResult.Fail("The game isn't over yet.");

            // The seat count is taken before departed members are dropped, so a rematch keeps the
            // same number of seats and anyone who left becomes a bot.
            int seats = Game.Players.Count;
            members.RemoveAll(m => !m.Connected);
            foreach (var m in members)
            {
                m.PlayerId = -1;
                // Cursors restart at zero because the next game's event list starts empty.
                m.EventCursor = 0;
                m.Greeted = false;
            }
            bots.Clear();
            Game = null;
            clockActor = -1;
            clockEvents = -1;
            // The number is raised before the lobby goes out, so clients see the new game's
            // number.
            gameNumber++;
            BroadcastLobby();
            return StartGame(seats, gameSeed, lastConfig);
        }

        /// <summary>
        /// Turn the claimed seats into a game; anything unclaimed is a
        /// bot.  Who sits where is decided here, at random, once – and
        /// it is the same whichever client asked for the start.
        /// </summary>
        public ActionResult StartGame(int totalPlayers, int gameSeed, GameConfig config = null)
        {
            if (Game != null) return ActionResult.Fail("The game is already running.");

            var people = members.Where(x => x.Connected).ToList();
            config = config ?? new GameConfig();
            // There are never fewer seats than connected people. Extra seats are bots.
            totalPlayers = Math.Max(totalPlayers, people.Count);

            // Free-for-all caps the minimum at 3: with MinPlayers 4, three players are enough.
            int min = config.FreeForAll ? Math.Min(config.MinPlayers, GameConfig.FreeForAllMinPlayers) : config.MinPlayers;
            if (config.TeamDuel && totalPlayers != GameConfig.TeamDuelPlayers)
                return ActionResult.Fail(Loc.Pack("The team duel is for exactly {0} players.", GameConfig.TeamDuelPlayers));
            if (totalPlayers < min || totalPlayers > config.MaxPlayers)
                return ActionResult.Fail(Loc.Pack("The game is for {0}–{1} players.", min, config.MaxPlayers));

            var order = System.Linq.Enumerable.Range(0, totalPlayers).ToList();
            new DeterministicRng(gameSeed ^ 0x5EA7).Shuffle(order);

            var names = new string[totalPlayers];
            var botIds = new System.Collections.Generic.List<int>();
            // The i-th connected person takes shuffled seat order[i], and the leftover seats
            // become bots with placeholders numbered from 1: with 2 people at 5 seats,
            // placeholders 1, 2 and 3 go to order[2], order[3] and order[4].
            for (int i = 0; i < totalPlayers; i++)
            {
                if (i < people.Count)
                    names[order[i]] = people[i].Name;
                else
                {
                    names[order[i]] = BotNames.Placeholder(i - people.Count + 1);
                    botIds.Add(order[i]);
                }
            }

            seed = gameSeed;
            lastConfig = config;
            // Cleared for each deal, so the new game's bots are named once choosing ends.
            botsNamed = false;
            noonSeen = false;
            noonHold = 0;   // nothing of the last game is being held over
            // Only the private rooms are renewed per game. The saloon channel lasts the life of
            // the host.
            voiceNames.Clear();   // nor who is whispering to whom

            // The seed is stored above before any bot is made, because NewBot derives each bot
            // from it; creating bots before that line would seed them from the previous game.
            Game = QuaviVex.Core.Game.Create(names, gameSeed, config, null, null);
            sleeveCursor = shopCursor = 0;
            for (int i = 0; i < people.Count; i++) people[i].PlayerId = order[i];
            foreach (var id in botIds) bots[id] = NewBot(id);
            this.botIds = botIds;
            // Each deal gets the full choosing time again.
            choiceLeft = ChoiceTimeout;
            clockActor = -1;    // whoever the first turn belongs to is owed one

            BroadcastLobby();   // everyone now sees the role-less table
            BroadcastProfiles();   // and each player who has asked to be seen
            Flush();
            return ActionResult.Ok;
        }

        // The personalities are spread over the seats by position, so
        // that a game is played by several of them.
        private BotSeat NewBot(int playerId)
        {
            var all = Bots.SmartBot.Personality.All;
            // Example: with seed 10 and seat 2, the bot's seed is 312 and its personality is
            // All[12 % All.Length]. Neighbouring seats get neighbouring personalities.
            return new Bots.BotSeat(playerId, new Bots.SmartBot(seed * 31 + playerId, all[((seed + playerId) % all.Length + all.Length) % all.Length]));
        }

        private void HandleCommand(ulong clientId, BotCommand command)
        {
            var m = members.FirstOrDefault(x => x.ClientId == clientId && x.Connected);
            if (Game == null || m == null || m.PlayerId < 0)
            { Reject(clientId, "You're not in the game."); return; }

            var result = command.ApplyTo(Game, m.PlayerId);
            if (!result.Success) Reject(clientId, result.Error);
            Flush();
        }

        private void HandleEmote(ulong clientId, int phrase)
        {
            var m = members.FirstOrDefault(x => x.ClientId == clientId && x.Connected);
            // Valid phrases run from 0 to HauntBase + HauntKinds - 1, which is 67. Anything else
            // is dropped silently.
            if (Game == null || m == null || m.PlayerId < 0 || phrase < 0 || phrase >= HauntBase + HauntKinds) return;

            bool dead = !Game.Players[m.PlayerId].IsAlive;
            bool over = Game.Phase == Phase.GameOver;
            var payload = NetCodec.Build(MessageType.Emote,
                w => { w.Write(m.PlayerId); w.Write(phrase); });

            // A haunting has its own 30-second cooldown and ignores EmoteCooldown. Both start at
            // -100, so the first one is always allowed.
            if (phrase >= HauntBase)
            {
                // A haunting comes only from the dead, and seldom, but
                // everyone sees it.
                if (!dead || over || clock - m.LastHaunt < HauntCooldown) return;
                m.LastHaunt = clock;
                Broadcast(payload);
                return;
            }

            if (clock - m.LastEmote < EmoteCooldown) return;
            // Phrases 32 to 63 are ghost talk. They reach every connected dead player, the sender
            // included.
            if (phrase >= GhostBase)
            {
                // Only the dead hear the dead.
                if (!dead || over) return;
                m.LastEmote = clock;
                foreach (var ghost in members)
                    if (ghost.Connected && ghost.PlayerId >= 0 && !Game.Players[ghost.PlayerId].IsAlive)
                        send(ghost.ClientId, payload);
                return;
            }
            m.LastEmote = clock;
            Broadcast(payload);             // everyone sees it, the sender included
        }

        private void Notice(string text) =>
            Broadcast(NetCodec.Build(MessageType.Notice, w => w.Write(text)));

        private void Broadcast(byte[] message)
        {
            foreach (var m in members)
                if (m.Connected) send(m.ClientId, message);
        }

        private void Reject(ulong clientId, string error) =>
            send(clientId, NetCodec.Build(MessageType.Rejected, w => w.Write(error ?? "")));

        /// <summary>
        /// The host's own pulse: plays the bots' turns and sends the
        /// new views.  Kept out of idle frames – nothing changed means
        /// nothing is sent.
        /// </summary>
        public void Tick(float deltaTime)
        {
            // The clock advances even with no game, so reaction cooldowns keep measuring real
            // time.
            clock += deltaTime;
            if (Game == null || Game.Phase == Phase.GameOver) return;

            if (Game.Phase == Phase.CharacterSelection)
            {
                // Every bot that still has to choose does so now.
                foreach (var bot in bots.Values.ToList())
                    if (bot.NeedsToAct(Game)) bot.Act(Game);

                // And no one may keep a game waiting either: a seat that
                // will not commit to anything has its character drawn by
                // lot once the room has been waiting long enough, and
                // plays it from there like any other.
                if (ChoiceTimeout > 0 && (choiceLeft -= deltaTime) <= 0)
                {
                    foreach (var m in members.Where(x => x.PlayerId >= 0 && Game.Players[x.PlayerId].Character == null).ToList())
                    {
                        // A throwaway bot picks the character. The seat is not added to bots, so
                        // its player goes on playing it.
                        var bot = NewBot(m.PlayerId);
                        bot.Act(Game);
                        Notice(Loc.Pack("Time's up – {0} got a character by lot.", m.Name));
                    }
                }

                // The bot timer is held at zero through choosing, so the first bot move after it
                // waits the full delay.
                botTimer = 0;
                Flush();
                return;
            }

            // Shopping and haunting wait on nobody's turn: the bots do it
            // once for each new turn.
            if (Game.Phase == Phase.Playing && Bots.BotSeat.TurnSince(Game, shopCursor))
            {
                // The cursor is taken before the bots shop, marking the turn as handled before
                // their own events are added.
                shopCursor = Game.Events.Count;
                if (Bots.BotSeat.Shop(Game, bots.Values) + Bots.BotSeat.Haunt(Game, bots.Values) > 0) Flush();
            }

            if (Game.Phase == Phase.Playing && Bots.BotSeat.FiddleSince(Game, sleeveCursor))
            {
                // reactTimer grows only while there are unseen events, and is spent at most once
                // per BotDelay.
                if ((reactTimer += deltaTime) >= BotDelay)
                {
                    reactTimer = 0;
                    sleeveCursor = Game.Events.Count;
                    if (Bots.BotSeat.React(Game, bots.Values.ToList())) Flush();
                }
            }

            // The high-noon opening is held for a while, so everyone can
            // take in the verdict before anyone moves.
            if (Game.IsHighNoon && !noonSeen) { noonSeen = true; noonHold = NoonIntroSeconds; }
            if (noonHold > 0)
            {
                noonHold -= deltaTime;
                // While the hold lasts, the bot timer stays at zero and no clock runs, so nothing
                // moves until it ends.
                botTimer = 0;

                StopClock();    // nobody is being watched burning anything, now
                return;
            }

            int actor = Game.ActingPlayer;
            // Disconnected seats are in bots, so their clock never runs. Only a connected human's
            // turn is timed.
            if (!bots.TryGetValue(actor, out var seatBot))
            {
                botTimer = 0;
                TickClock(actor, deltaTime);        // a human is on it
                return;
            }

            StopClock();        // a bot is playing it: there is no one to burn
            botTimer += deltaTime;

            // A bot's opening challenge waits a little longer, so the
            // player being judged sees it before it is resolved.
            float limit = BotDelay;
            // The opening draw challenge from a bot waits the longer of the two delays: with 0.9
            // and 2.6 seconds, it waits 2.6.
            if (Game.Phase == Phase.Responding && Game.Request?.Kind == RequestKind.Draw
                && Game.NoonOpening && bots.ContainsKey(Game.Request.Source))
                limit = Math.Max(BotDelay, NoonBotWait);

            if (botTimer < limit) return;       // pause so the view is readable

            botTimer = 0;
            seatBot.Act(Game);
            Flush();
        }

        // Tell everyone to forget the clock, when there was one to forget.
        private void StopClock()
        {
            if (clockActor < 0) return;
            clockActor = -1;
            if (TurnTimeout > 0 || ResponseTimeout > 0)
                Broadcast(NetCodec.Build(MessageType.Clock, w => { w.Write(-1); w.Write(0f); }));
        }

        // Runs the acting human's clock, restarting it whenever something
        // happens, and ends their turn or answers for them when it runs out.
        private void TickClock(int actor, float deltaTime)
        {
            // With no acting player, no clock is owed to anyone.
            if (actor < 0) { StopClock(); return; }

            bool responding = Game.Phase == Phase.Responding;
            float limit = responding ? ResponseTimeout : TurnTimeout;

            // The clock restarts whenever the actor changes or any event is appended, so every
            // action a player takes gives them the full limit again.
            if (actor != clockActor || Game.Events.Count != clockEvents)
            {
                clockActor = actor;
                clockEvents = Game.Events.Count;
                clockLeft = limit;
                // Tell everyone how long the actor has, so every client
                // can show the clock running.
                if (limit > 0) Broadcast(NetCodec.Build(MessageType.Clock, w => { w.Write(actor); w.Write(limit); }));
            }
            // With no limit, the actor is still tracked, so a limit set later starts fresh.
            if (limit <= 0) return;     // no limit: the game waits

            clockLeft -= deltaTime;
            if (clockLeft > 0) return;
            // The clock is rearmed before acting, so if the timeout action changes nothing, it
            // fires again after another full limit instead of on every tick.
            clockLeft = limit;

            var waiting = Game.Players[actor].Name;
            if (responding)
            {
                Notice(Loc.Pack("Time's up – the autopilot answered for {0}.", waiting));
                new BotSeat(actor, new SmartBot(seed * 17 + actor, null)).Act(Game);
            }
            else
            {
                Notice(Loc.Pack("Time's up – {0}'s turn is over.", waiting));
                // A turn that cannot simply be ended is played out by a one-off autopilot. That
                // bot is never stored in bots, so the seat stays human.
                if (!Game.EndTurn(actor).Success)
                    new BotSeat(actor, new SmartBot(seed * 17 + actor, null)).Act(Game);
            }
            Flush();
        }

        /// <summary>
        /// Send each member whatever they have not seen yet.  When
        /// nothing is new for anyone, nothing is sent: most frames are
        /// idle and a call here should cost next to nothing.
        /// </summary>
        public void Flush()
        {
            if (Game == null) return;

            // Once, when the choosing is over: the bots get their names.
            if (!botsNamed && Game.Phase != Phase.CharacterSelection) { botsNamed = true; BotNames.Assign(Game, botIds, seed, BotSuffix); }

            foreach (var m in members)
            {
                if (!m.Connected || m.PlayerId < 0) continue;
                // A greeted member with no new events is skipped, which keeps idle frames free of
                // sends.
                if (m.Greeted && m.EventCursor == Game.Events.Count) continue;

                var events = Game.GetEventsFor(m.PlayerId, m.EventCursor).ToList();
                // The cursor moves to the full event count only after this member's filtered
                // events are read, so each event is offered to each member once.
                m.EventCursor = Game.Events.Count;
                m.Greeted = true;
                send(m.ClientId, NetCodec.EncodeSnapshot(Game.GetView(m.PlayerId), events));
            }
            // Voice is synced after the snapshots because the voice rules read the game state that
            // just changed.
            SyncVoice();
        }
    }
}
