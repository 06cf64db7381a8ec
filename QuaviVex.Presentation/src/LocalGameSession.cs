/*
 * Runs a whole game in-process. The Game holds the rules and state, the local player acts on it
 * directly, and every other seat is a BotSeat driven from Tick. The constructor shuffles the seats
 * and builds one bot per other seat. Tick then lets bots pick characters, shop and haunt after
 * turn changes, react after a delay, and take their own actions when the acting player is a bot.
 * Cursors into Game.Events mark what has already been fetched or checked, so each pass only looks
 * at newer events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaviVex.Core;
using QuaviVex.Core.Bots;
using QuaviVex.Core.Net;

namespace QuaviVex.Presentation
{
    public sealed class LocalGameSession : IGameSession
    {
        /// <summary>
        /// Minimum seconds a bot waits to respond when a bot issued the High Noon draw at its opening.
        /// </summary>
        public const float NoonBotWait = 2.6f;

        /// <summary>
        /// Keyed by player id. The local player is the only seat without an entry, which is how
        /// Tick tells a bot's turn from the player's.
        /// </summary>
        private readonly Dictionary<int, BotSeat> bots = new Dictionary<int, BotSeat>();

        private readonly int seed;

        /// <summary>
        /// The index in Game.Events up to which FetchNewEvents has already handed events out.
        /// </summary>
        private int eventCursor;

        /// <summary>
        /// Time gathered toward the acting bot's next move. It resets whenever a bot acts, a
        /// reaction acts or the local player is acting.
        /// </summary>
        private float botTimer;

        private bool botsNamed;

        /// <summary>
        /// The event index of the last reaction pass; only events after it can trigger another one.
        /// </summary>
        private int sleeveCursor;

        /// <summary>
        /// The event index at the last shop and haunt pass.
        /// </summary>
        private int shopCursor;

        /// <summary>
        /// Time gathered before bots react. It resets once the reaction pass runs.
        /// </summary>
        private float reactTimer;

        public Game Game { get; }

        public int LocalPlayerId { get; }

        public PlayerView View => Game.GetView(LocalPlayerId);

        /// <summary>
        /// Offline errors come back only through each call's ActionResult, so there is no last
        /// error and the serial stays 0.
        /// </summary>
        public string LastError => null;

        public int ErrorSerial => 0;

        public float BotDelay { get; set; } = 0.9f;

        public LocalGameSession(IList<string> names, int seed, BotDifficulty difficulty = BotDifficulty.Normal, GameConfig config = null)
        {
            // Seats are shuffled, so the local player does not always sit first.
            List<int> seats = Enumerable.Range(0, names.Count).ToList();
            // The shuffle is seeded from the deal seed, so the same seed gives the same seating.
            // For example, three names shuffled to [2, 0, 1] put You at seat 2, the first bot at 0
            // and the second at 1, and LocalPlayerId becomes seats[0], which is 2.
            new DeterministicRng(seed ^ 24231).Shuffle(seats);
            var seated = new string[names.Count];
            for (int i = 0; i < names.Count; i++)
            {
                seated[seats[i]] = names[i];
            }

            Game = Game.Create(seated, seed, config, null, null);
            this.seed = seed;
            LocalPlayerId = seats[0];

            SmartBot.Personality[] personalities = SmartBot.Personality.All;
            for (int id = 0; id < names.Count; id++)
            {
                if (id == LocalPlayerId) continue;

                // Each bot's seed comes from the deal seed and its id, so the same deal seed
                // rebuilds the same bots.
                int botSeed = seed * 31 + id;
                // The double modulo keeps the index in range for negative sums. With four
                // personalities, a sum of -7 gives -3, then 1, then 1.
                int personality = ((seed + id) % personalities.Length + personalities.Length) % personalities.Length;
                // Every difficulty other than Easy gets a SmartBot.
                IBot bot = difficulty != BotDifficulty.Easy
                    ? (IBot)new SmartBot(botSeed, personalities[personality])
                    : new SimpleBot(botSeed);
                bots[id] = new BotSeat(id, bot);
            }
        }

        public ActionResult ChooseCharacter(string characterId)
        {
            ActionResult result = Game.ChooseCharacter(LocalPlayerId, characterId);
            // Bots are named here as well, because the player's pick can be the one that ends
            // character selection.
            NameBots();
            return result;
        }

        private void NameBots()
        {
            // Runs at most once, and only after character selection has ended.
            if (botsNamed || Game.Phase == Phase.CharacterSelection)
            {
                return;
            }

            botsNamed = true;
            BotNames.Assign(Game, bots.Keys, seed, "");
        }

        public ActionResult PlayCard(int cardUid, int targetId = -1, int targetCardUid = -1)
        {
            return Game.PlayCard(LocalPlayerId, cardUid, targetId, targetCardUid);
        }

        public ActionResult Respond(int? cardUid)
        {
            return Game.Respond(LocalPlayerId, cardUid);
        }

        public ActionResult EndTurn()
        {
            return Game.EndTurn(LocalPlayerId);
        }

        /// <summary>Only the local player has a profile offline.</summary>
        public PublicProfile ProfileOf(int playerId)
            => playerId == LocalPlayerId ? PlayerProfile.Current.ToPublic() : null;

        public List<GameEvent> FetchNewEvents()
        {
            // Events are filtered for the local player, but the cursor moves past the whole log,
            // so events withheld from the player are not looked at again.
            List<GameEvent> events = Game.GetEventsFor(LocalPlayerId, eventCursor).ToList();
            eventCursor = Game.Events.Count;
            return events;
        }

        public void Tick(float deltaTime)
        {
            if (Game.Phase == Phase.GameOver)
            {
                return;
            }

            if (Game.Phase == Phase.CharacterSelection)
            {
                // Bots pick their characters straight away.
                foreach (BotSeat bot in bots.Values)
                {
                    if (bot.NeedsToAct(Game)) bot.Act(Game);
                }

                // Names the bots when their picks were the last ones needed.
                NameBots();
                // Selection time does not count toward the first bot move.
                botTimer = 0f;
                return;
            }

            // Shopping and haunting run once for each pass where BotSeat.TurnSince reports a turn
            // change after the last shop cursor.
            if (Game.Phase == Phase.Playing && BotSeat.TurnSince(Game, shopCursor))
            {
                shopCursor = Game.Events.Count;
                BotSeat.Shop(Game, bots.Values);
                BotSeat.Haunt(Game, bots.Values);
            }

            // Reactions wait for BotDelay with no captions pending. A reaction that acts ends this
            // tick and resets botTimer, so the acting bot then waits a full delay.
            if (Game.Phase == Phase.Playing && BotSeat.FiddleSince(Game, sleeveCursor) && TableTempo.CaptionsWaiting == 0)
            {
                reactTimer += deltaTime;
                if (reactTimer >= BotDelay)
                {
                    reactTimer = 0f;
                    sleeveCursor = Game.Events.Count;
                    if (BotSeat.React(Game, bots.Values.ToList()))
                    {
                        botTimer = 0f;
                        return;
                    }
                }
            }

            // While the local player is acting the timer stays at zero, so a bot never moves the
            // instant control passes to it.
            if (!bots.TryGetValue(Game.ActingPlayer, out BotSeat acting))
            {
                botTimer = 0f;
                return;
            }

            // Bots hold while captions are queued or a street duel is holding, and the time they
            // have already gathered is kept.
            if (TableTempo.CaptionsWaiting > 0 || StreetDuel.Holding)
            {
                return;
            }

            botTimer += deltaTime;
            // Responses come faster: with a delay of 0.9 seconds, a bot responds after 0.54
            // seconds.
            float wait = Game.Phase == Phase.Responding ? BotDelay * 0.6f : BotDelay;
            if (Game.Phase == Phase.Responding
                && Game.Request?.Kind == RequestKind.Draw
                && Game.NoonOpening
                && bots.ContainsKey(Game.Request.Source))
            {
                // When a bot issued the High Noon draw at the opening, responding bots wait at
                // least NoonBotWait, so 2.6 seconds instead of 0.54.
                wait = Math.Max(wait, NoonBotWait);
            }

            if (botTimer < wait)
            {
                return;
            }

            botTimer = 0f;
            acting.Act(Game);
        }
    }
}
