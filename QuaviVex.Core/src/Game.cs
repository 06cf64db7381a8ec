/*
 * Holds the whole state of a multi-seat Western card game and moves it forward through three
 * public moves: PlayCard, Respond and EndTurn. Create deals roles, cards and character offers, and
 * ChooseCharacter starts play. Each move is gated by phase and seat. A move that needs another
 * player's answer parks one PendingRequest and switches to Responding; RespondNow settles it, and
 * ContinueRequests then works through any queued mass effect. Shared helpers apply damage,
 * elimination, turn changes and the win check, and once two players are left a timed High Noon
 * showdown replaces turns. Every change goes into an event log, and three seeded random streams
 * make games replayable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviVex.Core
{
    /// <summary>The QuaviVex ruleset. Chamber spins and card order come from the game's own seeded
    /// DeterministicRng, so a result can be replayed.</summary>
    public sealed class Game
    {
        /// <summary>
        /// The main stream. It shuffles the roles, the deck, the character pool and every
        /// reshuffle, picks the starting seat when there is no Marshal, rolls each chamber spin and
        /// chooses the card Sticky Fingers takes. All of these draw from one sequence, so adding or
        /// removing a call anywhere changes every later outcome for the same seed.
        /// </summary>
        private readonly DeterministicRng rng;
        /// <summary>
        /// Kept apart so that switching fake fiddles on or off does not shift the spins and
        /// shuffles of the main stream; MaybeFakeFiddle is its only user.
        /// </summary>
        private readonly DeterministicRng fiddleRng;   // faked sleeve tells, independent of the spins

        /// <summary>
        /// Cleared in StartTurn and set by Sleeve or MaybeFakeFiddle. MaybeFakeFiddle checks it, so
        /// a turn that already showed a tell gets no extra fake one.
        /// </summary>
        private bool fiddledThisTurn;                  // a tell has been shown this turn (real or fake)
        /// <summary>
        /// massKind, massSource and massCause describe the effect whose victims wait in massQueue.
        /// ContinueRequests reads all three for each dequeued player. The kind goes back to None
        /// when the queue drains or High Noon starts.
        /// </summary>
        private MassKind massKind = MassKind.None;
        private CardDef massCause;
        /// <summary>
        /// Decides what happens once a Discard request is fully answered. EndTurn sets FinishTurn
        /// for hand-limit discards. Marked Cards sets ResumePlay, so play returns to the same
        /// player.
        /// </summary>
        private AfterDiscard afterDiscard = AfterDiscard.ResumePlay;
        /// <summary>
        /// The Dynamite roulette count is shared by the whole game, not kept per bomb. Each
        /// survived Dynamite spin raises it by one and a detonation sets it back to zero, so the
        /// odds keep tightening as a bomb passes round the table.
        /// </summary>
        private int rouletteClicks;
        /// <summary>
        /// Real card uids start at 1 from nextUid and only count up, so these negative sentinel
        /// uids can never match a card in hand.
        /// </summary>
        public const int FireUid = -2;    // play a revolver shot at PlayCard's targetId
        public const int AccuseUid = -3;  // PlayCard(player, AccuseUid, target) – uid-less, for a client holding no hand
        public const int SleeveTarget = -9; // PlayCard(player, uid, SleeveTarget) – sleeve, don't fire
        public const int CutLooseUid = -4;
        public const int MarketUid = -5;  // PlayCard(..., MarketUid, index)
        /// <summary>
        /// RespondNow treats exactly this value as a jump. Every other number is first clamped into
        /// 0..DrawSlow, so any other large value reads as the slowest draw.
        /// </summary>
        public const int DrawJumped = 99999;   // responses at or above this decline the High Noon draw
        /// <summary>
        /// Also the cap on every submitted draw time. ResolveDraw treats a round where both sides
        /// come in at this value as a no-show round, not as a tie.
        /// </summary>
        public const int DrawSlow = 5000;      // the ms a no-show player is drawn at – someone always beats them
        /// <summary>
        /// DropChamber, FireBack and AcceptBribe go in Respond's cardUid for Brawl, Duel and Bribe
        /// requests. Each branch accepts only its own value or null, and null means taking the
        /// punch, backing down or declining.
        /// </summary>
        public const int DropChamber = 99998;  // the other answer to a Stampede brawl: shoot the gun loose
        public const int FireBack = 99997;      // respond value: shoot back in the High Noon duel
        public const int AcceptBribe = 99996;   // respond value: take the money and stand down
        /// <summary>
        /// targetCardUid carries the act packed by GhostCode, and targetId carries the living seat
        /// the act is aimed at.
        /// </summary>
        public const int GhostUid = -6;   // PlayCard(dead player, GhostUid, GhostCode(…))

        // ---------------- High Noon: two left, on the clock ----------------
        private int noonIdleRounds;      // rounds both townsfolk no-showed; enough idle rounds end the stalemate

        /// <summary>
        /// The shared refusal for any hostile card or shot aimed at the player who paid you. The
        /// block lifts when EndBribes runs at the payer's next turn start.
        /// </summary>
        private const string BribedText = "You took their money – not until their next turn.";
        /// <summary>
        /// The number of chambers Spin uses as its default die size; ResolveDynamite also subtracts
        /// the roulette clicks from it.
        /// </summary>
        public const int Chambers = 6;

        /// <summary>
        /// Only MarketTurn shuffles with it, so restocks are reproducible without disturbing spins
        /// or card order.
        /// </summary>
        private readonly DeterministicRng marketRng; // the peddler's stock, apart from the spins and the card order
        /// <summary>
        /// Counts turn starts since the last restock. MarketTurn restocks when it reaches the
        /// number of living players, so one stock lasts about one lap of the table.
        /// </summary>
        private int marketTurns;                     // turns since the last restock, per round
        /// <summary>The turn a player's own turn began – what "the other players' next turn" means for Tipsy.</summary>
        private int TurnStartedAt(int playerId)
        {
            // The Turn number recorded in turnStart at the player's latest turn start, or 0 if
            // they have never had a turn. FinishTurn compares it with drunkSince, and
            // BorrowedTimeUp compares it with RisenAt.
            return turnStart.TryGetValue(playerId, out int at) ? at : 0;
        }

        /// <summary>What a dead player can do from Boot Hill, packed as one card value.</summary>
        public static int GhostCode(GhostAct act, int phrase = 0, int subject = -1)
        {
            // Packs three fields into one int so the act fits the card slot of PlayCard: the act
            // in the low two bits (0..3), the phrase in the next three (0..7) and subject+1 above
            // them, so subject -1 becomes 0. Example: act 2, phrase 3, subject 1 gives 2 + 4 × (3
            // + 8 × 2) = 78.
            return (int)act + 4 * (phrase + 8 * (subject + 1));
        }

        private static void UnpackGhost(int code, out GhostAct act, out int phrase, out int subject)
        {
            // Reverses GhostCode, and a negative code is clamped to 0, which unpacks as act 0,
            // phrase 0, subject -1. Tracing 78: 78 % 4 = 2, the rest is 19, phrase is 19 % 8 = 3,
            // and subject is 19 / 8 − 1 = 1. Haunt checks phrase and subject afterwards; this
            // method does not.
            act = (GhostAct)(Math.Max(0, code) % 4);
            int rest = Math.Max(0, code) / 4;
            phrase = rest % 8;
            subject = rest / 8 - 1;
        }

        /// <summary>The wins it takes to settle a best-of-DuelRounds showdown.</summary>
        public int RoundsToWin { get { return Config.DuelRounds / 2 + 1; } }

        /// <summary>
        /// Rounds won in the current showdown, or zero for anyone outside it. StartHighNoon resets
        /// both duelists to zero. With DuelRounds 3, RoundsToWin is 3 / 2 + 1 = 2, so two round
        /// wins end the showdown.
        /// </summary>
        public int NoonWins(int playerId)
        {
            return noonWins.TryGetValue(playerId, out int w) ? w : 0;
        }

        /// <summary>The opening beat, before anyone has drawn: the first draw is still to come.</summary>
        public bool NoonOpening { get { return IsHighNoon && noonFirstMs < 0; } }
        /// <summary>
        /// noonFirst is only ever assigned a seat, never cleared, so once High Noon starts this
        /// stays true for the rest of the game.
        /// </summary>
        public bool IsHighNoon { get { return noonFirst >= 0; } }
        public GameConfig Config { get; }
        public IReadOnlyList<CardDef> Catalog { get; private set; }
        public IReadOnlyList<CharacterDef> Characters { get; private set; }
        /// <summary>
        /// Read-only views over the live lists. Callers see later changes, but only Game itself
        /// changes them.
        /// </summary>
        public IReadOnlyList<PlayerState> Players { get { return players; } }
        public IReadOnlyList<CardInstance> Discard { get { return discard; } }
        public IReadOnlyList<CardInstance> Store { get { return store; } }
        public IReadOnlyList<GameEvent> Events { get { return events; } }
        public int DeckCount { get { return deck.Count; } }
        /// <summary>
        /// Phase gates every public action. It stays in CharacterSelection until all seats pick;
        /// after that Playing and Responding alternate, and GameOver is set only by EndGame.
        /// </summary>
        public Phase Phase { get; private set; } = Phase.CharacterSelection;
        /// <summary>
        /// A global counter raised at every turn start, including turns lost to the hogtie,
        /// Dynamite or a snake, so it grows faster than rounds. It is checked against MaxTurns and
        /// used to time tipsiness and borrowed time.
        /// </summary>
        public int Turn { get; private set; }
        /// <summary>
        /// Set by Ask and cleared when answered. RespondNow refuses any answer unless the request
        /// is set and the phase is Responding.
        /// </summary>
        public PendingRequest Request { get; private set; }
        /// <summary>
        /// Null until EndGame fills it.
        /// </summary>
        public GameResult Result { get; private set; }
        /// <summary>
        /// The blackout also ends when that player is eliminated or a showdown starts. While it is
        /// 0 or higher, every shot and every Gatling victim faces an extra spin in MissedInTheDark.
        /// </summary>
        public int BlackoutBy { get; private set; } = -1;   // lamp out until this player's next turn

        /// <summary>
        /// Stays -1 until BeginPlay picks the first seat. After that it names whose turn it is, and
        /// during High Noon it follows whoever draws first.
        /// </summary>
        public int CurrentPlayer { get; private set; } = -1;

        private readonly List<PlayerState> players = new List<PlayerState>();
        private readonly List<CardInstance> deck = new List<CardInstance>();
        private readonly List<CardInstance> discard = new List<CardInstance>();
        private readonly List<CardInstance> store = new List<CardInstance>();
        private readonly List<GameEvent> events = new List<GameEvent>();
        /// <summary>
        /// Seats still to be hit by the current mass effect, in seat order from the source.
        /// ContinueRequests takes them one at a time and skips any who died in the meantime.
        /// </summary>
        private readonly Queue<int> massQueue = new Queue<int>();
        private int massSource = -1;
        private int duelOther = -1;             // the duelist a discarded shot passes to
        /// <summary>
        /// The next card uid to hand out. Every new CardInstance takes it and raises it, including
        /// deck cards, market copies, bottles and test cards, so uids are unique for the life of
        /// the game.
        /// </summary>
        private int nextUid = 1;
        private readonly Dictionary<int, int> drunkSince = new Dictionary<int, int>(); // when a player got tipsy
        private readonly Dictionary<int, int> snakeBy = new Dictionary<int, int>();     // snake card uid -> who laid it
        private readonly Dictionary<int, int> turnStart = new Dictionary<int, int>();   // when each player's turn began
        /// <summary>
        /// noonFirst draws first in the current showdown round and noonSecond draws second;
        /// ResolveDraw swaps them after each round.
        /// </summary>
        private int noonFirst = -1, noonSecond = -1;   // the two high-noon players
        /// <summary>
        /// -1 means the first draw is still awaited. NoonOpening reports this, and RespondNow uses
        /// it to tell the two draws apart.
        /// </summary>
        private int noonFirstMs = -1;                  // the first ms time this round, until the second lands
        private readonly Dictionary<int, int> noonWins = new Dictionary<int, int>(); // duel rounds this High Noon

        /// <summary>
        /// Spin takes from this queue before touching rng, so a rigged spin uses up no random
        /// number.
        /// </summary>
        private readonly Queue<int> forcedSpins = new Queue<int>(); // tests: the next spins, instead of rng
        private readonly List<CardDef> marketOffers = new List<CardDef>();
        /// <summary>
        /// Both arrays are sized to the seat count in Setup and indexed by player id. takedowns
        /// counts kills credited by Eliminate and feeds BountyOn. damageDealt feeds the High Noon
        /// edge and the team tiebreak.
        /// </summary>
        private int[] takedowns = new int[0];
        private int[] damageDealt = new int[0];
        /// <summary>
        /// DrawFromDeck checks this set when it rebuilds the deck, so these cards leave play once
        /// they are discarded.
        /// </summary>
        private readonly HashSet<int> brokenBottles = new HashSet<int>(); // cards handed out by a broken bottle

        /// <summary>
        /// Private, so every game goes through Create, which checks the player count and runs
        /// Setup. The two side streams take seeds derived from the same seed, so all three can be
        /// replayed together but give different sequences.
        /// </summary>
        private Game(GameConfig config, int seed)
        {
            Config = config;
            rng = new DeterministicRng(seed);
            fiddleRng = new DeterministicRng(seed ^ 24349);
            marketRng = new DeterministicRng(seed ^ 27979);
        }

        /// <summary>
        /// Checks the setup before anything is built. A free-for-all may lower the minimum to
        /// GameConfig.FreeForAllMinPlayers. A team duel needs exactly TeamDuelPlayers seats and
        /// cannot also be a free-for-all. Every mode must stay within MaxPlayers. A null config,
        /// catalog or character list falls back to the defaults.
        /// </summary>
        public static Game Create(IList<string> playerNames, int seed, GameConfig config = null,
                                  IReadOnlyList<CardDef> catalog = null, IReadOnlyList<CharacterDef> characters = null)
        {
            if (playerNames == null) throw new ArgumentNullException("playerNames");
            config = config ?? new GameConfig();
            int min = config.FreeForAll ? Math.Min(config.MinPlayers, GameConfig.FreeForAllMinPlayers) : config.MinPlayers;
            if (config.TeamDuel && config.FreeForAll)
                throw new ArgumentException("A team duel is not a free-for-all.", "config");
            if (config.TeamDuel && playerNames.Count != GameConfig.TeamDuelPlayers)
                throw new ArgumentException(string.Format("The team duel is for exactly {0} players.", GameConfig.TeamDuelPlayers), "playerNames");
            if (playerNames.Count < min || playerNames.Count > config.MaxPlayers)
                throw new ArgumentException(string.Format("The game is for {0}–{1} players.", min, config.MaxPlayers), "playerNames");
            var g = new Game(config, seed);
            g.Setup(playerNames, catalog ?? CardCatalog.Default, characters ?? CharacterCatalog.Default);
            return g;
        }

        /// <summary>How many characters are dealt to each player, given how many there are and what the
        /// table allows. Roomy tables show more to pick from; a full ring still shows at least one.</summary>
        public static int OfferSize(GameConfig config, int characters, int players)
        {
            // Shares the pool evenly, capped by the configured offer size, and never offers fewer
            // than one. Example: CharacterOffer 3, 16 characters and 7 players give 16 / 7 = 2, so
            // each player sees 2.
            return Math.Max(1, Math.Min(config.CharacterOffer, characters / players));
        }

        /// <summary>
        /// Order matters for replays. Roles are built and shuffled, then the deck is built and
        /// shuffled, then the character pool is shuffled, all from rng. Reordering these steps
        /// changes every seeded game.
        /// </summary>
        private void Setup(IList<string> names, IReadOnlyList<CardDef> catalog, IReadOnlyList<CharacterDef> characters)
        {
            Catalog = catalog;
            Characters = characters;
            // A free-for-all gives everyone the Gunslinger role. A team duel alternates Red and
            // Blue by index before shuffling, so the teams stay the same size. The standard game
            // takes its role list from Rules.RolesFor.
            var roles = Config.FreeForAll
                ? Enumerable.Repeat(Role.Gunslinger, names.Count).ToList()
                : Config.TeamDuel
                    ? Enumerable.Range(0, names.Count).Select(i => i % 2 == 0 ? Role.Red : Role.Blue).ToList()
                    : Rules.RolesFor(names.Count);
            rng.Shuffle(roles);
            takedowns = new int[names.Count];
            damageDealt = new int[names.Count];
            for (int i = 0; i < names.Count; i++)
                players.Add(new PlayerState(i, names[i], roles[i]));

            // Suit and rank come from a running counter over the whole catalog, not from the card
            // definition. The suit cycles through four values and the rank is 2 + (counter × 5) %
            // 13, so it falls in 2..14. Example: counter 3 gives suit 3 and rank 2 + 15 % 13 = 4.
            // The uid itself comes from nextUid.
            int uid = 0;
            foreach (var def in catalog)
                for (int c = 0; c < def.CopiesInDeck; c++)
                {
                    deck.Add(new CardInstance(nextUid++, def, (Suit)(uid % 4), 2 + (uid * 5) % 13));
                    uid++;
                }
            rng.Shuffle(deck);

            Phase = Phase.CharacterSelection;
            Emit(new GameEvent { Type = GameEventType.GameStarted, Amount = players.Count });

            // Each seat takes the next size characters from one shuffled pool, so no two offers
            // share a character. Each offer is announced only to its owner through ActorOnly.
            var pool = characters.ToList();
            rng.Shuffle(pool);
            int size = OfferSize(Config, pool.Count, players.Count);
            int next = 0;
            foreach (var p in players)
            {
                for (int i = 0; i < size; i++) p.OfferInternal.Add(pool[next++]);
                Emit(new GameEvent
                {
                    Type = GameEventType.CharactersOffered,
                    Actor = p.Id,
                    ActorOnly = true,
                    Text = string.Join(",", p.OfferInternal.Select(c => c.Id)),
                });
            }
        }

        /// <summary>A seat's label can be replaced – the solo driver names the seats for its run.</summary>
        public void RenamePlayer(int playerId, string name)
        {
            // Ignores an out-of-range seat or an empty name without an error, so a bad call leaves
            // the label as it was.
            if (playerId >= 0 && playerId < players.Count && !string.IsNullOrEmpty(name)) players[playerId].Name = name;
        }

        /// <summary>
        /// Accepts only a character from the player's own offer, and only once. The choice sets
        /// maximum life, starting life, starting ammo and, with the black market on, the starting
        /// nuggets. The last seat to choose triggers BeginPlay from inside this call.
        /// </summary>
        public ActionResult ChooseCharacter(int playerId, string characterId)
        {
            if (Phase != Phase.CharacterSelection) return ActionResult.Fail("Characters have already been chosen.");
            if (playerId < 0 || playerId >= players.Count) return ActionResult.Fail("Invalid player.");
            var p = players[playerId];
            if (p.Character != null) return ActionResult.Fail("You already have a character.");
            var choice = p.OfferInternal.FirstOrDefault(c => c.Id == characterId);
            if (choice == null) return ActionResult.Fail("That character wasn't offered to you.");

            p.Character = choice;
            p.OfferInternal.Clear();
            // The full-table bonus goes only to a Drifter at a table of seven or more. Example: a
            // Marshal with a 4-life character gets 4 plus Rules.MarshalBonusLife. Ammo is
            // StartAmmo plus the Marshal bonus, capped at MaxAmmo.
            bool outlaw = p.Role == Role.Drifter && players.Count >= 7;
            p.MaxLife = choice.Life + (p.Role == Role.Marshal ? Rules.MarshalBonusLife(Config, players.Count) : 0)
                      + (outlaw ? Config.OutlawFullTableLife : 0);
            p.Life = p.MaxLife;
            p.Ammo = Math.Min(Config.MaxAmmo, Config.StartAmmo + (p.Role == Role.Marshal ? Config.MarshalBonusAmmo : 0));
            Emit(new GameEvent { Type = GameEventType.CharacterChosen, Actor = playerId, Text = choice.Id, Amount = p.MaxLife });
            if (Config.BlackMarket) AddNuggets(p, Config.StartNuggets, "start");

            if (players.All(x => x.Character != null)) BeginPlay();
            return ActionResult.Ok;
        }

        /// <summary>
        /// The public entry for every active move. After a successful move, NoonIfDue checks
        /// whether only two remain, so the showdown can begin straight after the action that left
        /// two standing. A failed move skips that check.
        /// </summary>
        public ActionResult PlayCard(int playerId, int cardUid, int targetId = -1, int targetCardUid = -1)
        {
            var r = PlayCardNow(playerId, cardUid, targetId, targetCardUid);
            if (r.Success) NoonIfDue();
            return r;
        }

        /// <summary>
        /// Routes the move. Market buys and ghost acts have their own checks. Accusations and
        /// sleeving pass CheckCheating, which allows any living, untied player in the Playing
        /// phase, not only the current one. Everything else passes CheckPlaying, which requires the
        /// current player. After that, shots and cut-loose are picked out by their sentinel uids,
        /// and real cards are found in hand and sent on by effect.
        /// </summary>
        private ActionResult PlayCardNow(int playerId, int cardUid, int targetId, int targetCardUid)
        {
            if (cardUid == MarketUid) return BuyFromMarket(playerId, targetId);
            if (cardUid == GhostUid) return Haunt(playerId, targetId, targetCardUid);
            // A real card uid paired with SleeveTarget sleeves that card instead of playing it.
            // AccuseUid needs no card, so a player with an empty hand can still accuse.
            if (cardUid == AccuseUid || targetId == SleeveTarget)
            {
                var c = CheckCheating(playerId);
                if (!c.Success) return c;
                var who = players[playerId];
                if (cardUid == AccuseUid)
                    return Accuse(who, targetId >= 0 && targetId < players.Count ? players[targetId] : null);
                var slide = who.FindInHand(cardUid);
                return slide != null ? Sleeve(who, slide) : ActionResult.Fail("You don't have that item.");
            }
            var check = CheckPlaying(playerId);
            if (!check.Success) return check;
            var p = players[playerId];
            var target = targetId >= 0 && targetId < players.Count ? players[targetId] : null;

            if (cardUid == FireUid) return Fire(p, target);
            if (cardUid == CutLooseUid) return CutLoose(p, target);

            var card = p.FindInHand(cardUid);
            if (card == null) return ActionResult.Fail("You don't have that item.");
            var def = card.Def;

            // Bullets are checked before the effect switch because which card counts as Bullets
            // depends on the player, through Rules.IsBulletsFor. A full revolver refuses the play,
            // so the card is not wasted.
            if (Rules.IsBulletsFor(p, def))
            {
                if (p.Ammo >= Config.MaxAmmo) return ActionResult.Fail("Your revolver is fully loaded.");
                PlayBrown(p, card);
                AddAmmo(p, Rules.BulletsLoad(p, Config));
                return ActionResult.Ok;
            }

            switch (def.Effect)
            {
                case CardEffect.Dodge:
                    return ActionResult.Fail("Dodge only when someone shoots at you.");
                case CardEffect.GoldPan:
                    PlayBrown(p, card);
                    AddNuggets(p, Config.GoldPanNuggets, "pan");
                    return ActionResult.Ok;
                case CardEffect.Beer:
                {
                    // Whiskey heals the chosen target, or the player when no target is given. It
                    // is refused for the dead, for Giant characters, when only two are alive, and
                    // at full life. Otherwise it heals 1, makes a non-Bartender drinker tipsy,
                    // gives a Bartender one chamber and, with broken bottles on, hands the drinker
                    // a Stampede card.
                    var patient = target ?? p;          // "their life", to Bucket or to yourself
                    bool self = patient == p;
                    if (!patient.IsAlive) return ActionResult.Fail("Only the living can drink.");
                    if (patient.Has(Ability.Giant)) return ActionResult.Fail("Whiskey doesn't heal Big Gus.");
                    if (Rules.AliveCount(players) <= 2) return ActionResult.Fail("With only two left, Whiskey doesn't help.");
                    if (patient.Life >= patient.MaxLife)
                        return ActionResult.Fail(self ? "You're already at full life." : "They're already at full life.");
                    if (self) PlayBrown(p, card); else PlayBrown(p, card, patient.Id);
                    Heal(patient, 1);
                    GetTipsy(patient);
                    if (patient.Has(Ability.Bartender)) AddAmmo(patient, 1);
                    SmashBottle(patient);
                    return ActionResult.Ok;
                }
                case CardEffect.Saloon:
                    PlayBrown(p, card);
                    // Heals every living player, the one who played the card included, except
                    // Giant characters; Heal caps each at their maximum.
                    foreach (var q in AliveFrom(p.Id))
                        if (!q.Has(Ability.Giant)) Heal(q, 1);
                    return ActionResult.Ok;
                case CardEffect.Stagecoach:
                case CardEffect.Express:
                    PlayBrown(p, card);
                    DrawCards(p, def.Effect == CardEffect.Express ? 3 : 2);
                    return ActionResult.Ok;
                case CardEffect.Volley:
                    // Takes FanCost loaded chambers up front. It then queues every other living
                    // player in seat order after the shooter, leaving out anyone immune to mass
                    // effects and the player who bribed the shooter; ContinueRequests then asks
                    // them one by one.
                    if (p.Ammo < Config.FanCost) return ActionResult.Fail(Loc.Pack("The Gatling Gun needs {0} loaded chambers.", (object)Config.FanCost));
                    PlayBrown(p, card);
                    AddAmmo(p, -Config.FanCost);
                    massKind = MassKind.Volley; massSource = p.Id; massCause = def;
                    massQueue.Clear();
                    foreach (var q in AliveFrom(p.Id).Skip(1))
                        if (!q.Has(Ability.ImmuneToMass) && p.BribedBy != q.Id) massQueue.Enqueue(q.Id);
                    ContinueRequests();
                    return ActionResult.Ok;
                case CardEffect.Stampede:
                    PlayBrown(p, card);
                    // Queues every other living player not immune to mass effects. Unlike the
                    // Gatling it ignores bribes, and each victim later chooses between dropping a
                    // chamber and taking a punch.
                    massKind = MassKind.Stampede; massSource = p.Id; massCause = def;
                    massQueue.Clear();
                    foreach (var q in AliveFrom(p.Id).Skip(1))
                        if (!q.Has(Ability.ImmuneToMass)) massQueue.Enqueue(q.Id);
                    ContinueRequests();
                    return ActionResult.Ok;
                case CardEffect.Duel:
                    if (target == null || !target.IsAlive || target == p) return ActionResult.Fail("Pick an opponent for High Noon.");
                    if (p.BribedBy == target.Id) return ActionResult.Fail(BribedText);
                    PlayBrown(p, card, target.Id);
                    // An unarmed or hogtied target loses 1 life at once. Otherwise the target gets
                    // a Duel request, and the two trade shots through RespondNow until one backs
                    // down or runs dry.
                    if (target.Ammo <= 0 || Rules.HasEquipment(target, CardEffect.Jail))
                        Damage(target, 1, p.Id);
                    else Ask(RequestKind.Duel, target.Id, p.Id, def);
                    return ActionResult.Ok;

                case CardEffect.Pickpocket:
                {
                    if (target == null || !target.IsAlive || target == p) return ActionResult.Fail("Pick an opponent.");
                    // Takes the named laid-out card, or else the target's weapon, or else their
                    // first laid-out card. A named uid that is not on their table is refused; it
                    // does not fall back. A bear trap on the target is spent and ends the theft
                    // after the card is played.
                    var onBoard = targetCardUid >= 0 ? target.FindEquipment(targetCardUid) : null;
                    bool fromHand = false;
                    if (onBoard == null && targetCardUid >= 0) return ActionResult.Fail("They don't have that item laid out.");
                    if (onBoard == null) onBoard = Rules.Weapon(target) ?? target.EquipmentInternal.FirstOrDefault();
                    if (onBoard == null) return ActionResult.Fail("They have nothing laid out to lasso.");
                    PlayBrown(p, card, target.Id);
                    if (Trapped(p, target)) return ActionResult.Ok;   // bear trap: the thief takes the hit
                    if (fromHand) target.HandInternal.Remove(onBoard);
                    else
                    {
                        target.EquipmentInternal.Remove(onBoard);
                        if (onBoard.Def.Effect == CardEffect.Barrel) target.CoverLeft = 0;   // face cover doesn't follow it
                    }
                    // A hogtie, poster, Dynamite or snake lying on the target goes to the discard
                    // pile; the thief does not keep it. Taking face cover has already reset the
                    // target's remaining cover hits.
                    if (!fromHand && (onBoard.Def.Effect == CardEffect.Jail
                                      || onBoard.Def.Effect == CardEffect.Wanted
                                      || onBoard.Def.Effect == CardEffect.Dynamite
                                      || onBoard.Def.Effect == CardEffect.Rattlesnake))
                    { snakeBy.Remove(onBoard.Uid); discard.Add(onBoard); Emit(new GameEvent { Type = GameEventType.CardDiscarded, Actor = target.Id, Card = onBoard }); }
                    else { p.HandInternal.Add(onBoard); Emit(new GameEvent { Type = GameEventType.CardStolen, Actor = p.Id, Target = target.Id, Card = onBoard, CardsPublic = !fromHand, VisibleToTarget = true, Flag = fromHand }); }
                    return ActionResult.Ok;
                }

                case CardEffect.Jail:
                    // A hogtie cannot go on the Marshal, an Untouchable character or someone
                    // already tied. The card moves from the player's hand onto the target's table,
                    // and ResolveJail spins for it at the target's next turn start.
                    if (target == null || !target.IsAlive || target == p) return ActionResult.Fail("Hogtie another player.");
                    if (target.Role == Role.Marshal) return ActionResult.Fail("Nobody hogties the Marshal.");
                    if (target.Has(Ability.Untouchable)) return ActionResult.Fail("No rope holds Nell Carter.");
                    if (Rules.HasEquipment(target, CardEffect.Jail)) return ActionResult.Fail("They're already hogtied.");
                    Equip(p, card, target);
                    return ActionResult.Ok;
                case CardEffect.Knife:
                {
                    if (target == null || !target.IsAlive || target == p)
                        return ActionResult.Fail("Pick a player: a hogtied one to cut loose, anyone else to throw it at.");
                    // The target decides what the Knife does. On a hogtied player it cuts the rope
                    // with no spin. Otherwise it is thrown as an attack that a bear trap can stop
                    // and the target may dodge. Unlike a shot, the throw costs no ammo and is not
                    // affected by blackout or cover.
                    var hogtie = target.EquipmentInternal.FirstOrDefault(c => c.Def.Effect == CardEffect.Jail);
                    if (hogtie == null)
                    {
                        if (p.BribedBy == target.Id) return ActionResult.Fail(BribedText);
                        PlayBrown(p, card, target.Id, "throw");
                        if (Trapped(p, target)) return ActionResult.Ok;   // bear trap on the kitchen table
                        Ask(RequestKind.Dodge, target.Id, p.Id, def);
                        return ActionResult.Ok;
                    }
                    PlayBrown(p, card, target.Id);
                    target.EquipmentInternal.Remove(hogtie);
                    discard.Add(hogtie);
                    Emit(new GameEvent { Type = GameEventType.CutLoose, Actor = p.Id, Target = target.Id, Card = hogtie, Flag = true });
                    return ActionResult.Ok;
                }
                case CardEffect.Wanted:
                    // The poster pays off in Eliminate: whoever downs a player wearing it draws 3
                    // cards and loads 2 chambers, on top of any role reward.
                    if (target == null || !target.IsAlive || target == p) return ActionResult.Fail("Pin the poster on another player.");
                    if (Rules.HasEquipment(target, CardEffect.Wanted)) return ActionResult.Fail("They're already wanted.");
                    Equip(p, card, target);   // the bounty pays when THEY drop
                    return ActionResult.Ok;
                case CardEffect.Weapon:
                {
                    // A player keeps only one weapon. The old one is discarded, with its own
                    // event, before the new one is laid out.
                    var previous = Rules.Weapon(p);
                    if (previous != null)
                    {
                        p.EquipmentInternal.Remove(previous);
                        discard.Add(previous);
                        Emit(new GameEvent { Type = GameEventType.CardDiscarded, Actor = p.Id, Card = previous });
                    }
                    Equip(p, card, p);
                    return ActionResult.Ok;
                }
                case CardEffect.Mirror:
                    // The Marshal cannot be peeked at. The peek reaches only the player who
                    // looked, through ActorOnly: the target's loaded chambers, whether they hold a
                    // sleeved card, and that card.
                    if (target == null || !target.IsAlive || target == p) return ActionResult.Fail("Pick a player to glance at.");
                    if (target.Role == Role.Marshal) return ActionResult.Fail("The Marshal keeps his coat buttoned – no peeking.");
                    PlayBrown(p, card, target.Id);
                    Emit(new GameEvent { Type = GameEventType.Peeked, Actor = p.Id, Target = target.Id, Amount = target.Ammo, Flag = target.HasSleeve,
                                         Card = target.HasSleeve ? target.FindInHand(target.SleeveUid) : null, ActorOnly = true });
                    return ActionResult.Ok;

                case CardEffect.SnakeOil:
                    // A spin on 4 of 6 chambers heals 2, capped at maximum life. A miss costs 1
                    // life only while the player has more than 1, so the tonic alone can never
                    // kill.
                    if (p.Life >= p.MaxLife) return ActionResult.Fail("You're already at full life.");
                    PlayBrown(p, card);
                    if (Spin(p, "snakeoil", 4)) Heal(p, 2);
                    else if (p.Life > 1) Damage(p, 1, -1);
                    return ActionResult.Ok;

                case CardEffect.Bribe:
                {
                    if (target == null || !target.IsAlive || target == p) return ActionResult.Fail("Pick a player to pay off.");
                    if (target.Role == Role.Marshal) return ActionResult.Fail("The Marshal can't be bought.");
                    if (target.BribedBy == p.Id) return ActionResult.Fail("They already took your money.");
                    // Without the black market the price is 0 and no nuggets move. With it, the
                    // price is paid up front and carried in the request's Count. RespondNow pays
                    // it to the target if they accept, or refunds the briber if they refuse. The
                    // Marshal cannot be bribed, and bribing someone already taking your money is
                    // refused.
                    int hush = Config.BlackMarket ? Config.HushMoneyGold : 0;
                    if (p.Nuggets < hush) return ActionResult.Fail(Loc.Pack("Hush Money takes {0} gold nuggets of your own – you have {1}.", (object)hush, (object)p.Nuggets));
                    PlayBrown(p, card, target.Id);
                    if (hush > 0) AddNuggets(p, -hush, "bribe");
                    Ask(RequestKind.Bribe, target.Id, p.Id, def, hush);   // count carries the asking price
                    return ActionResult.Ok;
                }

                case CardEffect.Cross:
                {
                    // With no target, or the player as target, the cross is laid out for oneself,
                    // and Eliminate uses it later. Held over a fallen player, it starts a pending
                    // rise at once. The Marshal never rises, and nobody rises twice.
                    if (target == null || target == p)
                    {
                        if (p.Role == Role.Marshal) return ActionResult.Fail("The Marshal doesn't get a second ride.");
                        if (p.Revived) return ActionResult.Fail("You've already come back once.");
                        if (Rules.HasEquipment(p, CardEffect.Cross)) return ActionResult.Fail("You already have that laid out.");
                        Equip(p, card, p);
                        return ActionResult.Ok;
                    }
                    if (target.IsAlive) return ActionResult.Fail("Hold the cross over a fallen player – or lay it out for yourself.");
                    if (target.Role == Role.Marshal) return ActionResult.Fail("The Marshal doesn't get a second ride.");
                    if (target.Revived) return ActionResult.Fail("Nobody rises twice.");
                    if (target.SawRoles) return ActionResult.Fail("They looked behind the curtain – no cross brings them back now.");
                    PlayBrown(p, card, target.Id);
                    AwaitRise(target, p.Id, false);
                    return ActionResult.Ok;
                }
                case CardEffect.Blackout:
                    // Only one blackout at a time. It lasts until this player's next turn start,
                    // and while it lasts every shot and every Gatling victim faces a spin in
                    // MissedInTheDark.
                    if (BlackoutBy >= 0) return ActionResult.Fail("The lamp is already out.");
                    PlayBrown(p, card);
                    BlackoutBy = p.Id;
                    return ActionResult.Ok;

                case CardEffect.StickyFingers:
                {
                    if (target == null || !target.IsAlive || target == p) return ActionResult.Fail("Pick a player to rob.");
                    // The stolen card is picked with the main rng from the hand minus any sleeved
                    // card, so it uses up a random number that later spins would otherwise have
                    // used. A bear trap is spent and ends the theft before the pick.
                    var pick = target.HandInternal.Where(c => c.Uid != target.SleeveUid).ToList();   // never what's up their sleeve
                    if (pick.Count == 0) return ActionResult.Fail("Their pockets are empty.");
                    PlayBrown(p, card, target.Id);
                    if (Trapped(p, target)) return ActionResult.Ok;   // bear trap: the thief takes the hit
                    var loot = pick[rng.Next(pick.Count)];
                    target.HandInternal.Remove(loot);
                    p.HandInternal.Add(loot);
                    Emit(new GameEvent { Type = GameEventType.CardStolen, Actor = p.Id, Target = target.Id, Card = loot, CardsPublic = false, VisibleToTarget = true, Flag = true });
                    return ActionResult.Ok;
                }
                case CardEffect.Rattlesnake:
                    if (target == null || !target.IsAlive || target == p) return ActionResult.Fail("Slip the snake into another player's boot.");
                    if (Rules.HasEquipment(target, CardEffect.Rattlesnake)) return ActionResult.Fail("There's a snake in that boot already.");
                    // The planter is remembered by card uid in snakeBy, so ResolveSnake can credit
                    // them with the bite while the card sits on the victim's table.
                    snakeBy[card.Uid] = p.Id;
                    Equip(p, card, target);
                    return ActionResult.Ok;

                case CardEffect.Bandolier:
                    PlayBrown(p, card);
                    AddAmmo(p, Config.BandolierLoad);
                    // Besides loading BandolierLoad chambers, it allows one extra shot this turn;
                    // BonusShots is cleared both at turn start and at turn end.
                    p.BonusShots++;
                    return ActionResult.Ok;
                case CardEffect.HiredGun:
                {
                    if (target == null || !target.IsAlive || target == p) return ActionResult.Fail("Name the one the hired gun should shoot.");
                    if (p.BribedBy == target.Id) return ActionResult.Fail(BribedText);
                    // As with Hush Money, the fee is zero without the black market. The hired shot
                    // skips the blackout spin and the bear trap. Face cover still absorbs it
                    // unless the player ignores barrels; otherwise the target must dodge.
                    int fee = Config.BlackMarket ? Config.HiredGunGold : 0;
                    if (p.Nuggets < fee) return ActionResult.Fail(Loc.Pack("A hired gun wants {0} gold nuggets – you have {1}.", (object)fee, (object)p.Nuggets));
                    PlayBrown(p, card, target.Id);
                    if (fee > 0) AddNuggets(p, -fee, "hired");
                    if (TryBarrel(target, p.Id, def)) return ActionResult.Ok;   // face cover stops the hired gun too
                    Ask(RequestKind.Dodge, target.Id, p.Id, def);
                    return ActionResult.Ok;
                }
                case CardEffect.Blast:
                {
                    if (target == null || !target.IsAlive || target == p) return ActionResult.Fail("Pick where to throw the charge.");
                    if (p.BribedBy == target.Id) return ActionResult.Fail(BribedText);
                    PlayBrown(p, card, target.Id);
                    massKind = MassKind.Blast; massSource = p.Id; massCause = def;
                    massQueue.Clear();
                    // The blast reaches the target and at most one living neighbour on each side,
                    // as BlastVictims computes. Each victim in turn is saved by face cover or must
                    // dodge.
                    foreach (var q in BlastVictims(p.Id, target.Id)) massQueue.Enqueue(q);
                    ContinueRequests();
                    return ActionResult.Ok;
                }
                case CardEffect.Coffee:
                    PlayBrown(p, card);
                    // Coffee sobers the player at once, and also draws one card and loads one
                    // chamber.
                    if (p.Drunk) { p.Drunk = false; drunkSince.Remove(p.Id); }
                    DrawCards(p, 1);
                    AddAmmo(p, 1);
                    return ActionResult.Ok;
                case CardEffect.MarkedCards:
                {
                    PlayBrown(p, card);
                    DrawCards(p, 3);
                    // Draws 3, then asks the same player to discard up to 2, or fewer if their
                    // visible hand is smaller. afterDiscard is set to ResumePlay, so finishing the
                    // discards returns to play instead of ending the turn.
                    int discards = Math.Min(2, p.VisibleHandCount);
                    if (discards <= 0) return ActionResult.Ok;
                    afterDiscard = AfterDiscard.ResumePlay;
                    Ask(RequestKind.Discard, p.Id, -1, def, discards);
                    return ActionResult.Ok;
                }

                default:
                    // Any other effect is equipment laid out for oneself, one of each kind. Face
                    // cover starts with Config.CoverHits hits to absorb.
                    if (Rules.HasEquipment(p, def.Effect)) return ActionResult.Fail("You already have that laid out.");
                    Equip(p, card, p);
                    if (def.Effect == CardEffect.Barrel) p.CoverLeft = Config.CoverHits;   // the cover is fresh
                    return ActionResult.Ok;
            }
        }

        /// <summary>
        /// All checks run before any cost is paid: a living opponent, no bribe, the per-turn shot
        /// limit, and a reachable target by FireCost. Only then are the shot count and ammo spent.
        /// The shot can then go astray in the dark, be absorbed by cover, land outright for an
        /// unduckable shooter, or wait for a Dodge.
        /// </summary>
        private ActionResult Fire(PlayerState p, PlayerState target)
        {
            if (target == null || !target.IsAlive || target == p) return ActionResult.Fail("Pick an opponent to shoot at.");
            if (p.BribedBy == target.Id) return ActionResult.Fail(BribedText);
            if (p.ShotsThisTurn >= Rules.ShotLimit(p, Config)) return ActionResult.Fail("No more shots this turn.");
            // The cost depends on the shooter, the target and the shots already fired this turn. A
            // negative result means the target cannot be reached.
            int need = Rules.FireCost(players, p.Id, target.Id, p.ShotsThisTurn);
            if (need < 0) return ActionResult.Fail("Pick an opponent who's still standing.");
            if (p.Ammo < need) return ActionResult.Fail(need > 1
                ? Loc.Pack(p.Drunk ? "This shot takes {0} loaded chambers (tipsy hands waste one)." : "This shot takes {0} loaded chambers.", (object)need)
                : "Click. Your revolver is empty – load Bullets first.");
            p.ShotsThisTurn++;
            AddAmmo(p, -need);
            Emit(new GameEvent { Type = GameEventType.Fired, Actor = p.Id, Target = target.Id });
            if (MissedInTheDark(p, target)) return ActionResult.Ok;   // chill or blackout: the round went nowhere
            if (TryBarrel(target, p.Id, CardCatalog.Shot)) return ActionResult.Ok;
            if (Rules.Unduckable(p))
                Damage(target, 1, p.Id);
            else
                Ask(RequestKind.Dodge, target.Id, p.Id, CardCatalog.Shot);
            return ActionResult.Ok;
        }

        /// <summary>Tuck a card up the sleeve – an accusation will find it.</summary>
        private ActionResult Sleeve(PlayerState p, CardInstance card)
        {
            // Only one card may be sleeved. The card stays in hand, marked by SleeveUid, which
            // Sticky Fingers skips and an accusation looks for. Marking the turn as fiddled stops
            // a fake tell being added on top.
            if (p.HasSleeve) return ActionResult.Fail("Something is already up your sleeve.");
            p.SleeveUid = card.Uid;
            fiddledThisTurn = true;
            Emit(new GameEvent { Type = GameEventType.Sleeved, Actor = p.Id, Card = card, CardsPublic = false });
            return ActionResult.Ok;
        }

        /// <summary>A tell, faked: nothing up the sleeve, but the others think there is, so an accusation can
        /// backfire on the accuser. Only available when the game has fake-fiddle turned on.</summary>
        private void MaybeFakeFiddle(PlayerState p)
        {
            // Runs for the player finishing a turn. With the configured percent chance it emits a
            // Sleeved event with no card, which others cannot tell apart from a real tell. No fake
            // is made if the turn already showed a tell, the player is dead, or the percent is
            // zero.
            if (fiddledThisTurn || !p.IsAlive || Config.FakeFiddlePercent <= 0) return;
            if (fiddleRng.Next(100) >= Config.FakeFiddlePercent) return;
            fiddledThisTurn = true;
            Emit(new GameEvent { Type = GameEventType.Sleeved, Actor = p.Id, CardsPublic = false });
        }

        /// <summary>Calls out a cheat: a card found up the sleeve is discarded, its holder takes 1 and the accuser
        /// draws 1; no find and the accuser takes 1 instead (unless a detective). One accusation per turn.</summary>
        private ActionResult Accuse(PlayerState p, PlayerState target)
        {
            if (target == null || !target.IsAlive || target == p) return ActionResult.Fail("Accuse another player.");
            if (p.AccusedThisTurn) return ActionResult.Fail("One accusation per round – wait for your next turn.");
            if (p.BribedBy == target.Id) return ActionResult.Fail(BribedText);
            p.AccusedThisTurn = true;
            // A Holdout lets a sleeve holder escape the search on a 3-of-6 spin. A Slick Sleeve
            // character needs no spin, because their sleeve is never found. On a find, the card is
            // discarded, the holder loses 1, and the accuser draws 1 if still alive and the game
            // goes on. On a miss, the accuser loses 1 unless they are a Detective, and any sleeve
            // stays untouched.
            bool palmed = target.HasSleeve && Rules.HasEquipment(target, CardEffect.Holdout) && !target.Has(Ability.SlickSleeve) && Spin(target, "holdout", 3);
            if (target.HasSleeve && !target.Has(Ability.SlickSleeve) && !palmed)
            {
                var trick = target.FindInHand(target.SleeveUid);   // found: the accused discards it
                target.SleeveUid = -1;
                target.HandInternal.Remove(trick);
                discard.Add(trick);
                Emit(new GameEvent { Type = GameEventType.Accused, Actor = p.Id, Target = target.Id, Flag = true, Card = trick });
                Damage(target, 1, p.Id);
                if (p.IsAlive && Phase != Phase.GameOver) DrawCards(p, 1);
            }
            else
            {
                Emit(new GameEvent { Type = GameEventType.Accused, Actor = p.Id, Target = target.Id, Flag = false });
                if (!p.Has(Ability.Detective)) Damage(p, 1, -1);
            }
            // Either side may be the current player. If the current player has just died, the turn
            // passes to the next standing seat.
            if (Phase != Phase.GameOver && !players[CurrentPlayer].IsAlive) StartTurn(NextAlive(CurrentPlayer));
            return ActionResult.Ok;
        }

        /// <summary>Shoot the ropes off a hogtied player.</summary>
        private ActionResult CutLoose(PlayerState p, PlayerState target)
        {
            // Costs CutLooseCost loaded chambers and sends the target's hogtie straight to the
            // discard pile, with no spin or dodge.
            if (target == null || !target.IsAlive || target == p) return ActionResult.Fail("Pick a hogtied player.");
            var tie = target.EquipmentInternal.FirstOrDefault(c => c.Def.Effect == CardEffect.Jail);
            if (tie == null) return ActionResult.Fail("They aren't tied up.");
            if (p.Ammo < Config.CutLooseCost) return ActionResult.Fail("Shooting the ropes off takes a loaded chamber.");
            AddAmmo(p, -Config.CutLooseCost);
            target.EquipmentInternal.Remove(tie);
            discard.Add(tie);
            Emit(new GameEvent { Type = GameEventType.CutLoose, Actor = p.Id, Target = target.Id, Card = tie });
            return ActionResult.Ok;
        }

        /// <summary>
        /// Every ammo change goes through here, clamped to 0..MaxAmmo. Example: MaxAmmo 6, ammo 5
        /// and delta +3 give 6 and an AmmoChanged event with Flag true. A change that clamps back
        /// to the same value emits nothing.
        /// </summary>
        private void AddAmmo(PlayerState p, int delta)
        {
            int before = p.Ammo;
            p.Ammo = Math.Max(0, Math.Min(Config.MaxAmmo, p.Ammo + delta));
            if (p.Ammo != before)
                Emit(new GameEvent { Type = GameEventType.AmmoChanged, Actor = p.Id, Amount = p.Ammo, Flag = p.Ammo > before });
        }

        /// <summary>Takes a Whiskey, unless they're the Bartender – they already know the shelves.</summary>
        private void GetTipsy(PlayerState p)
        {
            // drunkSince keeps the Turn of the drink, so FinishTurn sobers the player only at the
            // end of a later turn of their own.
            if (p.Has(Ability.Bartender)) return;
            p.Drunk = true;
            drunkSince[p.Id] = Turn;
        }

        /// <summary>
        /// Shaped like PlayCard: a successful answer may leave two standing, so NoonIfDue runs
        /// afterwards.
        /// </summary>
        public ActionResult Respond(int playerId, int? cardUid = null)
        {
            var r = RespondNow(playerId, cardUid);
            if (r.Success) NoonIfDue();
            return r;
        }

        /// <summary>
        /// Only the responder named in the current request may answer. Most branches clear the
        /// request and fall through to ContinueRequests, which finishes any mass effect and returns
        /// to play. Branches that chain a new request return early and skip that call: duel
        /// exchanges, the second High Noon draw and unfinished discards.
        /// </summary>
        private ActionResult RespondNow(int playerId, int? cardUid)
        {
            if (Phase != Phase.Responding || Request == null) return ActionResult.Fail("Nobody is waiting on you.");
            var req = Request;
            if (playerId != req.Responder) return ActionResult.Fail("It's not your turn to answer.");
            var p = players[playerId];
            switch (req.Kind)
            {
                case RequestKind.Dodge:
                    // null means no Dodge, and the responder takes 1 from the request's source. A
                    // Dodge is refused while hogtied. A dodged plain shot may give a chamber back
                    // to a shooter with the draw-on-miss ability.
                    if (cardUid == null)
                    {
                        Answer(p, null);
                        Damage(p, 1, req.Source);
                        break;
                    }
                    var dodge = p.FindInHand(cardUid.Value);
                    if (dodge == null) return ActionResult.Fail("You don't have that item.");
                    if (dodge.Def.Effect != CardEffect.Dodge) return ActionResult.Fail("Only a Dodge saves you from a shot.");
                    if (Rules.HasEquipment(p, CardEffect.Jail)) return ActionResult.Fail("You're hogtied – you can't dodge.");
                    Answer(p, dodge);
                    if (req.Cause == CardCatalog.Shot) RewardMiss(req.Source);
                    break;

                case RequestKind.DiscardShot:
                    // A null answer takes 1 life, credited to the request's source, or to
                    // duelOther when the cause was a duel. Any card given must count as Bullets
                    // for this player. For a duel cause the request then passes to duelOther, and
                    // the answering player becomes the one the next discarded shot points back to.
                    bool fromDuel = req.Cause.Effect == CardEffect.Duel;   // who asked decides which card may answer
                    if (cardUid == null)
                    {
                        Answer(p, null);
                        int shooter = fromDuel ? duelOther : req.Source;
                        duelOther = -1;
                        Damage(p, 1, shooter);
                    }
                    else
                    {
                        var bang = p.FindInHand(cardUid.Value);
                        if (bang == null) return ActionResult.Fail("You don't have that card in your hand.");
                        if (!Rules.IsBulletsFor(p, bang.Def)) return ActionResult.Fail("You must discard Bullets.");
                        Answer(p, bang);
                        if (fromDuel)
                        {
                            int next = duelOther;
                            duelOther = p.Id;          // they now face the caller's duel
                            Ask(RequestKind.DiscardShot, next, p.Id, req.Cause);
                            return ActionResult.Ok;
                        }
                    }
                    break;

                // The Stampede answer. null takes a punch for 1 life from the source. DropChamber
                // costs one loaded chamber instead, and is refused with an empty revolver.
                case RequestKind.Brawl:
                    if (cardUid == null)
                    {
                        Answer(p, null);
                        Damage(p, 1, req.Source);
                    }
                    else
                    {
                        if (cardUid.Value != DropChamber) return ActionResult.Fail("Drop a loaded chamber or take the punch.");
                        if (p.Ammo <= 0) return ActionResult.Fail("Your revolver is empty – take the punch.");
                        Emit(new GameEvent { Type = GameEventType.Responded, Actor = p.Id, Target = req.Source, Flag = true, Text = "chamber" });
                        Request = null;
                        AddAmmo(p, -1);
                    }
                    break;

                case RequestKind.Duel:
                    // The second gunman picks: shoot back, or put the gun down and take the shot.
                    if (cardUid != null && cardUid.Value != FireBack) return ActionResult.Fail("Fire back or back down.");
                    if (cardUid != null && Rules.HasEquipment(p, CardEffect.Jail)) return ActionResult.Fail("You're hogtied – you can't fire back.");
                    // Each fire-back spends one chamber and swaps the roles, asking the caller
                    // next with Count raised by one. The exchange ends when someone backs down and
                    // takes 1, or when the one due to answer has no chamber left and takes 1 from
                    // the other. Every exchange spends a chamber, so the chain is bounded by the
                    // ammo the two hold.
                    bool shootsBack = cardUid != null;
                    Emit(new GameEvent { Type = GameEventType.Responded, Actor = p.Id, Target = req.Source, Flag = true, Text = shootsBack ? "fireback" : "backdown" });
                    Request = null;
                    if (!shootsBack)
                    {
                        Damage(p, 1, req.Source);      // backed down: one shot lands, the round is over
                    }
                    else
                    {
                        AddAmmo(p, -1);
                        Emit(new GameEvent { Type = GameEventType.Fired, Actor = p.Id, Target = req.Source, Flag = true });
                        var first = players[req.Source];
                        if (first.Ammo <= 0) Damage(first, 1, p.Id);   // the caller is bluffed out
                        else
                        {
                            // Back to the start, swapped: the caller goes first this round.
                            Ask(RequestKind.Duel, first.Id, p.Id, req.Cause, req.Count + 1);
                            return ActionResult.Ok;
                        }
                    }
                    break;

                case RequestKind.Bribe:
                    if (cardUid != null && cardUid.Value != AcceptBribe) return ActionResult.Fail("Take the money or turn it down.");
                    // Accepting sets BribedBy on the responder, which blocks their hostile moves
                    // against the briber until the briber's next turn start. Declining refunds the
                    // price only if the briber still lives.
                    bool took = cardUid != null;
                    Emit(new GameEvent { Type = GameEventType.Responded, Actor = p.Id, Target = req.Source, Flag = true, Text = took ? "accept" : "decline" });
                    Request = null;
                    var briber = players[req.Source];
                    if (took) { p.BribedBy = briber.Id; AddNuggets(p, req.Count, "bribe"); }
                    else if (briber.IsAlive) AddNuggets(briber, req.Count, "refund");
                    break;

                case RequestKind.Draw:
                {
                    // The High Noon draw: a ms time (earlier wins) or a jump, which loses. No answer is the slowest draw.
                    int ms = cardUid == null ? DrawSlow : cardUid.Value == DrawJumped ? DrawJumped : Math.Max(0, Math.Min(DrawSlow, cardUid.Value));
                    Request = null;
                    if (noonFirstMs < 0) { noonFirstMs = ms; Ask(RequestKind.Draw, noonSecond, noonFirst, null); return ActionResult.Ok; }
                    ResolveDraw(ms);
                    return ActionResult.Ok;
                }

                case RequestKind.StorePick:
                    // A pick must name a card in the shared store; ContinueRequests then offers
                    // what is left to the next queued player.
                    var taken = cardUid.HasValue ? store.FirstOrDefault(x => x.Uid == cardUid.Value) : null;
                    if (taken == null) return ActionResult.Fail("Pick one of the revealed cards.");
                    store.Remove(taken);
                    p.HandInternal.Add(taken);
                    Emit(new GameEvent { Type = GameEventType.StorePicked, Actor = p.Id, Card = taken });
                    break;

                case RequestKind.Discard:
                    var gone = cardUid.HasValue ? p.FindInHand(cardUid.Value) : null;
                    if (gone == null) return ActionResult.Fail("Pick a card from your hand to discard.");
                    p.HandInternal.Remove(gone);
                    discard.Add(gone);
                    Emit(new GameEvent { Type = GameEventType.CardDiscarded, Actor = p.Id, Card = gone });
                    // Each answer discards one card and lowers the request's Count. The request
                    // stays open until Count reaches 0, and then afterDiscard decides between
                    // ending the turn and resuming play.
                    req.Count--;
                    if (req.Count > 0) return ActionResult.Ok;   // still discarding
                    Request = null;
                    if (afterDiscard == AfterDiscard.FinishTurn) FinishTurn();
                    else ContinueRequests();
                    return ActionResult.Ok;
            }
            ContinueRequests();
            return ActionResult.Ok;
        }

        public ActionResult EndTurn(int playerId)
        {
            var check = CheckPlaying(playerId);
            if (!check.Success) return check;
            var p = players[playerId];
            // A hand over Rules.HandLimit must be trimmed first. The player is asked to discard
            // the excess, and the turn ends only when the last discard arrives through RespondNow.
            // Example: 7 visible cards against a limit of 5 asks for 2.
            int over = p.VisibleHandCount - Rules.HandLimit(p, Config);
            if (over > 0)
            {
                afterDiscard = AfterDiscard.FinishTurn;
                Ask(RequestKind.Discard, p.Id, -1, null, over);
                return ActionResult.Ok;
            }
            FinishTurn();
            NoonIfDue();
            return ActionResult.Ok;
        }

        public PlayerView GetView(int viewerId)
        {
            return new PlayerView(this, viewerId);
        }

        /// <summary>Events as this viewer is allowed to receive them (private events of others are dropped).</summary>
        public IEnumerable<GameEvent> GetEventsFor(int viewerId, int fromIndex = 0)
        {
            // fromIndex lets a client ask only for events after the last one it has. RedactFor
            // returns null for events this viewer may not see, and those are skipped, so fewer
            // events can come back than the range holds.
            for (int i = Math.Max(0, fromIndex); i < events.Count; i++)
            {
                var redacted = events[i].RedactFor(viewerId);
                if (redacted != null) yield return redacted;
            }
        }

        public int ActingPlayer
        {
            // Gives -1 while characters are being chosen and after game over. During a pending
            // request it gives the responder, who may not be the current player.
            get { return Phase == Phase.Responding ? Request.Responder : (Phase == Phase.Playing ? CurrentPlayer : -1); }
        }

        private void BeginPlay()
        {
            foreach (var p in players)
            {
                int drawn = 0;
                int want = Math.Min(Config.StartDucks + (p.Role == Role.Marshal ? Config.MarshalBonusDucks : 0), Config.StartHand);
                // Each player's starting Dodges are pulled from the deck first, searching from the
                // top (the end of the list) downward; the rest of the starting hand is then drawn
                // normally. Example: StartDucks 1, MarshalBonusDucks 1 and StartHand 4 give the
                // Marshal 2 Dodges and 2 drawn cards. If the deck has too few Dodges, more cards
                // are drawn instead.
                for (int i = deck.Count - 1; i >= 0 && drawn < want; i--)   // the starting Dodges are dealt first
                {
                    if (deck[i].Def.Effect != CardEffect.Dodge) continue;
                    var duck = deck[i];
                    deck.RemoveAt(i);
                    p.HandInternal.Add(duck);
                    Emit(new GameEvent { Type = GameEventType.CardDrawn, Actor = p.Id, Card = duck, CardsPublic = false });
                    drawn++;
                }
                DrawCards(p, Config.StartHand - drawn);
            }
            var marshal = players.FirstOrDefault(x => x.Role == Role.Marshal);
            // The Marshal opens. In modes without a Marshal, the first seat is picked with rng
            // after dealing, which keeps the order of random draws fixed.
            StartTurn(marshal != null ? marshal.Id : rng.Next(players.Count));
        }

        private void StartTurn(int playerId)
        {
            // Two left and nobody waiting to rise: the showdown instead of a turn.
            if (Phase != Phase.GameOver && Config.HighNoonFinale && Rules.AliveCount(players) == 2
                && !players.Any(x => x.RisePending))
            { StartHighNoon(playerId); return; }
            // The loop moves on to the next standing seat for as long as turns are lost: a player
            // killed by Dynamite or a snake, or a hogtied player whose spin failed. Each pass
            // raises Turn and checks MaxTurns, so lost turns count toward the limit. A turn that
            // survives breaks out to the market step and then the draw.
            while (true)
            {
                if (Phase == Phase.GameOver) return;
                Turn++;
                // Running out of turns ends the game by mode. The free-for-all goes to the
                // standing players with the most life, a team duel to TeamAhead, and the standard
                // game to the law.
                if (Turn > Config.MaxTurns)
                {
                    if (Config.FreeForAll) EndGame(Role.Gunslinger, "Time ran out – the toughest ones walk out.");
                    else if (Config.TeamDuel) EndGame(TeamAhead(), "Time ran out – the colour with more left standing wins.");
                    else EndGame(Role.Marshal, "Time ran out – the law held on.");
                    return;
                }

                var p = players[playerId];
                // A pending rise wakes at the turn start, so everything after it sees a living player.
                if (p.RisePending) Rise(p);
                CurrentPlayer = playerId;
                turnStart[playerId] = Turn;
                p.ShotsThisTurn = 0;
                p.BonusShots = 0;
                p.AccusedThisTurn = false;   // one accusation per turn
                p.BoughtThisRound = false;   // one deal with the peddler a round
                fiddledThisTurn = false;
                Request = null;
                Phase = Phase.Playing;
                Emit(new GameEvent { Type = GameEventType.TurnStarted, Actor = playerId });

                // Order matters. Bribes this player paid lapse and their blackout ends first, then
                // Dynamite, then the snake, then the hogtie. A death from the first two skips the
                // rest and moves on.
                EndBribes(p.Id);                 // their money bought their time – it's over now
                if (BlackoutBy == p.Id) EndBlackout();
                if (!ResolveDynamite(p) || !p.IsAlive || !ResolveSnake(p)) { if (Phase == Phase.GameOver) return; playerId = NextAlive(playerId); continue; }
                if (ResolveJail(p)) break;
                Emit(new GameEvent { Type = GameEventType.JailSkipped, Actor = playerId });
                // A risen player whose turn is lost to the hogtie falls at once, because their
                // borrowed turn already counts as started.
                if (BorrowedTimeUp(p)) { Eliminate(p, -1, "borrowed"); if (Phase == Phase.GameOver) return; }
                playerId = NextAlive(playerId);
            }

            var now = players[CurrentPlayer];
            MarketTurn(now);
            // a wounded Doctor heals 1 and draws only 1
            if (now.Has(Ability.Doctor) && now.Life < now.MaxLife)
            {
                Heal(now, 1);
                DrawCards(now, 1);
                return;
            }
            DrawCards(now, Config.DrawPerTurn);
        }

        /// <summary>Two left: the showdown, a series of timed draws in which the first to draw alternates.</summary>
        private void StartHighNoon(int first)
        {
            // The given first seat must be alive; otherwise the first living seat draws first.
            // Bribes, hogties, the blackout and any mass effect in progress are all cleared, so
            // nothing from normal play carries into the showdown. The HighNoon event then reports
            // each side's damage dealt and loaded chambers, joined by semicolons.
            var alive = players.Where(x => x.IsAlive).Select(x => x.Id).ToList();
            noonFirst = players[first].IsAlive ? first : alive[0];
            noonSecond = alive.First(id => id != noonFirst);
            noonWins.Clear();
            noonWins[noonFirst] = 0;
            noonWins[noonSecond] = 0;
            noonIdleRounds = 0;
            CurrentPlayer = noonFirst;
            EndBlackout();
            foreach (var q in players) q.BribedBy = -1;   // no bribe holds at the showdown
            // Nobody stays hogtied at the showdown.
            foreach (var q in players)
            { var tie = q.EquipmentInternal.FirstOrDefault(c => c.Def.Effect == CardEffect.Jail);
              if (tie != null) { q.EquipmentInternal.Remove(tie); discard.Add(tie); Emit(new GameEvent { Type = GameEventType.CardDiscarded, Actor = q.Id, Card = tie }); } }
            massQueue.Clear();
            massKind = MassKind.None;

            // Announce both sides' damage dealt and loaded chambers.
            var a = players[noonFirst];
            var b = players[noonSecond];
            Emit(new GameEvent { Type = GameEventType.HighNoon, Actor = noonFirst, Target = noonSecond,
                Text = DamageDealt(a.Id) + ";" + a.Ammo + ";" + DamageDealt(b.Id) + ";" + b.Ammo });
            NextDraw();
        }

        /// <summary>How many fallen players this player took down.</summary>
        public int Takedowns(int id)
        {
            // Counts fallen players credited to this player. A risen player's KilledBy is reset,
            // so a kill on them stops counting once they rise. TakedownsOf reads the stored
            // counter instead, which is only ever increased.
            return players.Count(x => !x.IsAlive && x.KilledBy == id && x.Id != id);
        }

        /// <summary>The head start in ms a player earns from damage dealt and loaded chambers.</summary>
        public int DuelEdgeMs(int id)
        {
            // The edge mixes damage dealt before the showdown with loaded chambers. Damage done
            // during High Noon is not added to damageDealt, so inside the showdown only ammo can
            // move it. Example: 3 damage and 2 chambers give 3 × DuelDamageMsNow + 2 ×
            // DuelChamberMs.
            return DamageDealt(id) * Config.DuelDamageMsNow + players[id].Ammo * Config.DuelChamberMs;
        }

        /// <summary>The duel turns on when the field hits two with nobody left the game owes a turn.</summary>
        private void NoonIfDue()
        {
            // Starts the showdown only from a quiet Playing state: no open request, High Noon
            // enabled and not yet running, two alive and no rise pending. The seat after the
            // current player draws first.
            if (Phase == Phase.Playing && Request == null && Config.HighNoonFinale
                && !IsHighNoon && Rules.AliveCount(players) == 2 && !players.Any(x => x.RisePending))
                StartHighNoon(NextAlive(CurrentPlayer));
        }

        /// <summary>
        /// Sets the stored first time back to -1 and asks noonFirst for a draw, with noonSecond as
        /// the request's source.
        /// </summary>
        private void NextDraw()
        {
            noonFirstMs = -1;
            Ask(RequestKind.Draw, noonFirst, noonSecond, null);
        }

        private void ResolveDraw(int secondMs)
        {
            int firstMs = noonFirstMs;
            int a = noonFirst, b = noonSecond;
            // Only the difference between the two edges counts, capped at ±DuelEdgeCapMs, and all
            // of it goes to the player ahead as a head start. Example: edges 900 and 300 with a
            // cap of 400 give a net of 600, capped to 400, so a's time drops by 400 ms and b's by
            // none.
            int net = Math.Max(-Config.DuelEdgeCapMs, Math.Min(Config.DuelEdgeCapMs, DuelEdgeMs(a) - DuelEdgeMs(b)));
            int ams = Quick(a, firstMs, Math.Max(0, net));
            int bms = Quick(b, secondMs, Math.Max(0, -net));
            Emit(new GameEvent { Type = GameEventType.DrawResult, Actor = a, Target = b, Amount = ams, Text = bms.ToString() });

            // ms time decides the matchup outright – a fast hand seals the win no matter what the edges said.
            int winner = DrawWinner(a, ams, b, bms);
            bool dueling = Config.DuelRounds > 0;
            // With DuelRounds above 0, a win scores a round and elimination comes at RoundsToWin.
            // With DuelRounds 0, each win costs the loser 1 life instead.
            if (winner >= 0)
            {
                int other = winner == a ? b : a;
                Emit(new GameEvent { Type = GameEventType.Fired, Actor = winner, Target = other, Flag = true, Amount = 1 });   // the winning shot, first
                if (dueling)
                {
                    noonWins[winner]++;
                    Emit(new GameEvent { Type = GameEventType.DuelRound, Actor = winner, Target = other,
                        Amount = noonWins[winner], Text = noonWins[other].ToString() });
                    if (noonWins[winner] >= RoundsToWin) Eliminate(players[other], winner);
                }
                else Damage(players[other], 1, winner);
            }
            else if (ams == DrawSlow && bms == DrawSlow)
            {
                // Neither showed. After DuelRounds idle rounds the one with the edge (or else the first) wins.
                if (dueling) { if (++noonIdleRounds >= Config.DuelRounds)
                    { int edgeHolder = net != 0 ? (net > 0 ? a : b) : a; Eliminate(players[edgeHolder == a ? b : a], edgeHolder); } }
                else { Damage(players[a], 1, b); Damage(players[b], 1, a); }
            }
            // A game-ending draw leaves no next round. Otherwise the seats swap and a fresh draw
            // is asked for at once.
            if (Phase == Phase.GameOver) return;
            noonFirst = b; noonSecond = a;   // the next round opens the other way round
            CurrentPlayer = noonFirst;
            NextDraw();

            // A jumped or timed-out draw keeps its value; any other draw gets the bonuses and head start taken off.
            int Quick(int id, int ms, int head)
            {
                // Jumps and no-shows pass through unchanged, so DrawWinner and the no-show check
                // still recognise them. A real time has the player's draw bonus and head start
                // taken off, never going below 0. Example: 450 ms with a 50 ms bonus and a 200 ms
                // head start gives 200.
                if (ms == DrawJumped || ms >= DrawSlow) return ms;
                return Math.Max(0, ms - Rules.DrawBonusMs(players[id]) - head);
            }
        }

        /// <summary>Who the mechanical draw result names a winner; -1 when neither drew in time. Pure and static.</summary>
        public static int DrawWinner(int a, int aMs, int b, int bMs)
        {
            // The lower time wins, and any time beats a jump. Example: 200 against 5000 goes to
            // the 200, since a no-show still counts as having drawn. Equal times, or two jumps,
            // give -1.
            bool aIn = aMs != DrawJumped, bIn = bMs != DrawJumped;
            if (aIn && (!bIn || aMs < bMs)) return a;   // a fast hand seals the win – edges set the pace, not the outcome
            if (bIn && (!aIn || bMs < aMs)) return b;
            return -1;
        }

        /// <summary>Dynamite ticks while you hold it. Each roulette "click" raises the kill odds (1/6 then 1/5… 1/1),
        /// but a survived roll also passes it on. Returns false if it detonated now.</summary>
        private bool ResolveDynamite(PlayerState p)
        {
            var bomb = p.EquipmentInternal.FirstOrDefault(c => c.Def.Effect == CardEffect.Dynamite);
            if (bomb == null) return true;
            // The chance to survive shrinks with each click: safe = 6 − clicks, at least 1, and
            // the player survives on chambers 1..safe−1 of a safe-sided spin. With 0 clicks that
            // is 5 of 6. With 5 clicks safe is 1 and survival would need chamber 0, so the blast
            // is certain; Lucky Star cannot widen the odds past safe−1.
            int safe = Math.Max(1, Chambers - rouletteClicks);
            bool alive = Spin(p, "dynamite", safe - 1, safe);   // survives only into the lower chambers
            rouletteClicks = alive ? rouletteClicks + 1 : 0;        // a blast resets the roulette

            if (alive)
            {
                // A survived bomb moves to the next standing seat. If the holder is the only one
                // left, it goes back on their own table.
                int nextId = NextAlive(p.Id);
                p.EquipmentInternal.Remove(bomb);
                if (nextId != p.Id)
                {
                    players[nextId].EquipmentInternal.Add(bomb);   // hot potato moves on; no double plays
                    Emit(new GameEvent { Type = GameEventType.DynamitePassed, Actor = p.Id, Target = nextId, Card = bomb });
                }
                else p.EquipmentInternal.Add(bomb);
                return true;
            }

            p.EquipmentInternal.Remove(bomb);
            discard.Add(bomb);
            // An Untouchable holder takes 1 instead of DynamiteDamage. The return value tells
            // StartTurn whether the holder survived, counting a Bible or Whiskey save.
            Damage(p, p.Has(Ability.Untouchable) ? 1 : Config.DynamiteDamage, -1);   // no source: nobody gets the credit
            return p.IsAlive;
        }

        /// <summary>The snake rattles at the start of its holder's turn: one spin, and a bite costs the holder 1 life,
        /// credited to whoever planted it. The snake is discarded either way.</summary>
        private bool ResolveSnake(PlayerState p)
        {
            var snake = p.EquipmentInternal.FirstOrDefault(c => c.Def.Effect == CardEffect.Rattlesnake);
            if (snake == null) return true;
            // The planter comes from snakeBy, or -1 if unknown, and the entry is removed either
            // way. The holder is bitten when the spin misses the Config.SnakeSafeChambers safe
            // chambers.
            int planter = snakeBy.TryGetValue(snake.Uid, out int who) ? who : -1;
            snakeBy.Remove(snake.Uid);
            bool bit = !Spin(p, "snake", Config.SnakeSafeChambers);
            p.EquipmentInternal.Remove(snake);
            discard.Add(snake);
            Emit(new GameEvent { Type = GameEventType.CardDiscarded, Actor = p.Id, Card = snake });
            if (bit) Damage(p, 1, planter);   // −1 life, planter gets the kill credit
            return p.IsAlive;
        }

        /// <summary>The bear trap goes off the moment a steal touches its owner: the thief takes 1, the theft ends
        /// there, and the spent trap is discarded. Returns true if the trap sprang.</summary>
        private bool Trapped(PlayerState thief, PlayerState owner)
        {
            // Springs before anything is taken; callers return on true without stealing. If the
            // current player is dead after the hit, the turn is handed on here.
            var trap = owner.EquipmentInternal.FirstOrDefault(c => c.Def.Effect == CardEffect.BearTrap);
            if (trap == null) return false;
            owner.EquipmentInternal.Remove(trap);
            discard.Add(trap);
            Emit(new GameEvent { Type = GameEventType.TrapSprung, Actor = owner.Id, Target = thief.Id, Card = trap });
            Damage(thief, 1, owner.Id);
            if (Phase != Phase.GameOver && !players[CurrentPlayer].IsAlive) StartTurn(NextAlive(CurrentPlayer));
            return true;
        }

        /// <summary>Dynamite's blast reach: the target, then – if alive, not the thrower, not bribed to the
        /// thrower, and not already caught – one seat to each side.</summary>
        public IEnumerable<int> BlastVictims(int thrower, int target)
        {
            // The version over the live seats; the generic overload holds the rule itself.
            return BlastVictims<PlayerState>(players, thrower, target);
        }

        /// <summary>Same rule, over any seating.</summary>
        public static List<int> BlastVictims<T>(IReadOnlyList<T> seats, int thrower, int target) where T : ISeatInfo
        {
            var got = new List<int> { target };
            int n = seats.Count;
            // Walks each side from the target: left first, by adding n−1 (the same as −1 modulo
            // n), then right. Each side stops at its first living seat, which is added unless it
            // is the thrower, the target again, the player who bribed the thrower, or already
            // listed. Example: 5 seats, thrower 0 and target 2, all alive, give 2, 1, 3. Target 1
            // gives 1, 2, because seat 0 on the left is the thrower.
            foreach (int dir in new[] { n - 1, 1 })
                for (int step = 1; step < n; step++)
                {
                    int s = (target + dir * step) % n;
                    if (!seats[s].IsAlive) continue;
                    if (s == thrower || s == target) break;        // came all the way round
                    if (seats[thrower].BribedBy == s || got.Contains(s)) break;
                    got.Add(s);
                    break;
                }
            return got;
        }

        /// <summary>A hogtied player's turn: a Knife in hand cuts the ropes; otherwise a spin decides whether the
        /// turn is played. The ropes come off either way.</summary>
        private bool ResolveJail(PlayerState p)
        {
            // A Knife in hand is spent automatically on the rope at turn start. Otherwise a spin
            // on 2 of 6 decides: true lets the turn go ahead, false makes StartTurn skip it.
            // Either way the hogtie is discarded, so it costs at most one turn.
            var tie = p.EquipmentInternal.FirstOrDefault(c => c.Def.Effect == CardEffect.Jail);
            if (tie == null) return true;
            var knife = p.HandInternal.FirstOrDefault(c => c.Def.Effect == CardEffect.Knife);
            if (knife != null)
            {
                p.HandInternal.Remove(knife);
                discard.Add(knife);
                p.EquipmentInternal.Remove(tie);
                discard.Add(tie);
                Emit(new GameEvent { Type = GameEventType.CutLoose, Actor = p.Id, Target = p.Id, Card = tie, Flag = true });  // the knife spent itself on the ropes
                return true;
            }
            bool cleared = Spin(p, "jail", 2);
            p.EquipmentInternal.Remove(tie);
            discard.Add(tie);
            Emit(new GameEvent { Type = GameEventType.CardDiscarded, Actor = p.Id, Card = tie });
            return cleared;
        }

        /// <summary>Face cover shrugs off a hit, unless the attacker ignores it; once its hits are used up it is discarded.</summary>
        private bool TryBarrel(PlayerState target, int attacker, CardDef cause)
        {
            var cover = target.EquipmentInternal.FirstOrDefault(c => c.Def.Effect == CardEffect.Barrel);
            if (cover == null) return false;
            if (attacker >= 0 && players[attacker].Has(Ability.IgnoresBarrel)) return false;       // Tomahawk
            if (attacker >= 0 && cause == CardCatalog.Shot && Rules.IgnoresCover(players[attacker])) return false;   // cover doesn't stop this shooter's shot
            // A cover whose count reached 0 without being discarded still stops one hit. Example:
            // with CoverHits 2, the first hit leaves 1, and the second leaves 0 and discards the
            // card. True tells the caller the hit was absorbed and no Dodge is asked.
            if (target.CoverLeft <= 0) target.CoverLeft = 1;   // a cover with no count left still stops this one hit
            target.CoverLeft--;
            Emit(new GameEvent { Type = GameEventType.CoverHit, Actor = target.Id, Target = attacker, Amount = target.CoverLeft });
            if (target.CoverLeft <= 0)
            {
                target.EquipmentInternal.Remove(cover);
                discard.Add(cover);
                Emit(new GameEvent { Type = GameEventType.CardDiscarded, Actor = target.Id, Card = cover });
            }
            return true;
        }

        /// <summary>A chilled shooter, and any shooter while the lamp is out, may miss on a spin. The chill is spent
        /// by the attempt.</summary>
        private bool MissedInTheDark(PlayerState shooter, PlayerState target)
        {
            // A ghost's chill is spent on the next attempt whatever happens: a spin on 4 of 6
            // keeps the shot, and a miss loses it. While the lamp is out, a second spin on 4 of 6
            // applies to every shot, so a chilled shooter in the dark spins twice.
            if (shooter == null) return false;
            if (shooter.Chilled)
            {
                shooter.Chilled = false;
                if (!Spin(shooter, "chill", 4)) { Emit(new GameEvent { Type = GameEventType.MissedInDark, Actor = shooter.Id, Target = target.Id, Text = "chill" }); return true; }
            }
            if (BlackoutBy < 0) return false;
            if (Spin(shooter, "blackout", 4)) return false;
            Emit(new GameEvent { Type = GameEventType.MissedInDark, Actor = shooter.Id, Target = target.Id });
            return true;
        }

        private void EndBlackout()
        {
            if (BlackoutBy < 0) return;
            int who = BlackoutBy;
            BlackoutBy = -1;
            Emit(new GameEvent { Type = GameEventType.BlackoutEnded, Actor = who });
        }

        /// <summary>A bribe lasts until the payer's next turn starts – and ends with them anyway.</summary>
        private void EndBribes(int payer)
        {
            // Lifts the block on everyone this player paid off. It runs at the payer's turn start
            // and when the payer is eliminated.
            foreach (var q in players)
                if (q.BribedBy == payer) q.BribedBy = -1;
        }

        private void RewardMiss(int attacker)
        {
            // Only a living attacker with the DrawOnMiss ability gains anything, and the gain is
            // one loaded chamber.
            if (attacker >= 0 && players[attacker].IsAlive && players[attacker].Has(Ability.DrawOnMiss))
                AddAmmo(players[attacker], 1);
        }

        /// <summary>The chamber spin. Each spin is public, seeded by the game and auditable.
        /// Returns true on 1..luckyChambers (Lucky Star widens that by a chamber).</summary>
        private bool Spin(PlayerState p, string reason, int luckyChambers, int chambers = Chambers)
        {
            // luckyChambers is how many chambers out of chambers pass. Lucky Star adds one but
            // caps the count at chambers−1. Example: 4 of 6 becomes 5 of 6, and 5 of 6 stays 5. A
            // failed spin spends a laid-out lucky charm for one re-roll from the original odds, so
            // Lucky Star applies again and the re-roll emits its own event.
            int odds = luckyChambers;
            if (p.Has(Ability.LuckyStar)) luckyChambers = Math.Min(luckyChambers + 1, chambers - 1);
            // Test spins queued by TestSetSpin are used first and draw nothing from rng.
            int chamber = forcedSpins.Count > 0 ? forcedSpins.Dequeue() : rng.Next(chambers) + 1;
            bool passed = chamber <= luckyChambers;
            Emit(new GameEvent
            {
                Type = GameEventType.CardFlipped,
                Actor = p.Id,
                Target = luckyChambers,
                Amount = chamber,
                Text = reason,
                Flag = passed,
            });
            if (!passed)
            {
                // A laid-out lucky charm spends itself for a re-roll on a fail.
                var coin = p.EquipmentInternal.FirstOrDefault(c => c.Def.Effect == CardEffect.Lucky);
                if (coin != null)
                {
                    p.EquipmentInternal.Remove(coin);
                    discard.Add(coin);
                    Emit(new GameEvent { Type = GameEventType.CardDiscarded, Actor = p.Id, Card = coin });
                    return Spin(p, reason, odds, chambers); // re-roll with the same odds
                }
            }
            return passed;
        }

        /// <summary>
        /// Only one request exists at a time. A new Ask replaces the old one and puts the game in
        /// the Responding phase until RespondNow clears it. Count carries data for the request
        /// kind: cards still to discard, the bribe price, or the number of duel exchanges.
        /// </summary>
        private void Ask(RequestKind kind, int responder, int source, CardDef cause, int count = 0)
        {
            Request = new PendingRequest { Kind = kind, Responder = responder, Source = source, Cause = cause, Count = count };
            Phase = Phase.Responding;
            Emit(new GameEvent { Type = GameEventType.ResponseRequested, Actor = source, Target = responder, Amount = (int)kind, SecondCard = null, Text = cause?.Id, Flag = count > 0 });
        }

        private void Answer(PlayerState p, CardInstance card)
        {
            // Discards the card used to answer, if any, and closes the request; the caller still
            // has to apply the outcome.
            if (card != null)
            {
                p.HandInternal.Remove(card);
                discard.Add(card);
            }
            Emit(new GameEvent { Type = GameEventType.Responded, Actor = p.Id, Target = Request.Source, Card = card });
            Request = null;
        }

        /// <summary>
        /// Drives a mass effect one victim at a time. Players who died before their place in the
        /// queue came up are skipped. Outcomes that need no answer, such as cover, a miss in the
        /// dark or an unarmed Stampede victim, keep the loop going. Anything that needs an answer
        /// asks and returns to wait for RespondNow, which calls back here. When the queue is empty,
        /// leftover store cards are discarded and play resumes, or the turn passes on if the
        /// current player died.
        /// </summary>
        private void ContinueRequests()
        {
            Request = null;
            while (Phase != Phase.GameOver && massQueue.Count > 0)
            {
                int id = massQueue.Dequeue();
                var p = players[id];
                if (!p.IsAlive) continue;
                switch (massKind)
                {
                    case MassKind.Volley:
                        if (MissedInTheDark(players[massSource], p) || TryBarrel(p, massSource, massCause)) continue; // no Dodge again
                        Ask(RequestKind.Dodge, id, massSource, massCause);
                        return;
                    case MassKind.Blast:
                        if (TryBarrel(p, massSource, massCause)) continue;
                        Ask(RequestKind.Dodge, id, massSource, massCause);
                        return;
                    case MassKind.Stampede:
                        if (p.Ammo <= 0) { Damage(p, 1, massSource); break; }   // unarmed – out of the dance
                        Ask(RequestKind.Brawl, id, massSource, massCause);       // drop a chamber, or take the punch
                        return;
                    case MassKind.Store:
                        if (store.Count == 0) break;
                        // The last queued player facing the last store card is handed it without a
                        // request.
                        if (massQueue.Count == 0 && store.Count == 1)
                        {
                            var last = store[0];
                            store.Clear();
                            p.HandInternal.Add(last);
                            Emit(new GameEvent { Type = GameEventType.StorePicked, Actor = id, Card = last });
                            break;
                        }
                        Ask(RequestKind.StorePick, id, massSource, massCause);
                        return;
                }
            }
            massKind = MassKind.None;
            if (store.Count > 0)
            {
                discard.AddRange(store);
                store.Clear();
            }
            if (Phase == Phase.GameOver) return;
            Request = null;
            if (!players[CurrentPlayer].IsAlive) { StartTurn(NextAlive(CurrentPlayer)); return; }
            Phase = Phase.Playing;
        }

        private void FinishTurn()
        {
            var done = players[CurrentPlayer];
            // A player made tipsy before this turn began sobers at its end; one made tipsy during
            // their own turn stays tipsy through their next one. Example: drunk at Turn 10, with
            // their own turn starting at 12, gives 10 < 12, so they sober at the end of that turn.
            if (done.Drunk && drunkSince.TryGetValue(done.Id, out int got) && got < TurnStartedAt(done.Id))
            { done.Drunk = false; drunkSince.Remove(done.Id); }   // a full turn has passed – sober up
            MaybeFakeFiddle(done);   // someone with nothing to hide may still fiddle
            done.BonusShots = 0;           // the extra shot was for this turn only
            Emit(new GameEvent { Type = GameEventType.TurnEnded, Actor = done.Id });
            Request = null;
            // A risen player falls here at the end of their borrowed turn, before the next turn
            // starts.
            if (BorrowedTimeUp(done)) { Eliminate(done, -1, "borrowed");
                if (Phase == Phase.GameOver) return; }
            StartTurn(NextAlive(done.Id));
        }

        /// <summary>
        /// RisenAt is set one below the Turn of the rise, and TurnStartedAt equals that Turn, so
        /// the check is true from the moment the rise turn begins. Example: rising at Turn 20 gives
        /// RisenAt 19 and a turn start of 20, so they fall at the end of turn 20.
        /// </summary>
        private bool BorrowedTimeUp(PlayerState p)
        {
            // A risen player gets one full turn of their own, then falls again.
            return p.IsAlive && p.Risen && TurnStartedAt(p.Id) > p.RisenAt;
        }

        /// <summary>Someone holds a cross over the fallen (or they laid one out for themselves). They don't rise now –
        /// they rise at the start of their own next turn.</summary>
        private void AwaitRise(PlayerState target, int by, bool ownCross)
        {
            // Revived is set right away, so nobody can raise them twice. Until the rise,
            // RisePending keeps them Standing: they count for the win check and for NextAlive, and
            // they hold off High Noon.
            target.Revived = true;
            target.RisePending = true;
            target.RiseBy = by;
            target.RiseOwnCross = ownCross;
            Emit(new GameEvent { Type = GameEventType.RiseAwaited, Actor = by, Target = target.Id, Flag = ownCross, Role = target.Role });
        }

        /// <summary>The rise, at the start of their own turn: 1 life and 1 loaded chamber, back in the game for one
        /// full turn.</summary>
        private void Rise(PlayerState target)
        {
            // Life is set to 1 and ammo to 0, then raised to 1 through AddAmmo so the change is
            // announced. Clearing KilledBy removes the kill from Takedowns.
            target.RisePending = false;
            target.IsAlive = true;
            target.Risen = true;
            target.RisenAt = Turn - 1;   // exactly one full turn of theirs, counted from this one
            target.Life = 1;
            target.Ammo = 0;
            target.KilledBy = -1;
            Emit(new GameEvent { Type = GameEventType.Revived, Actor = target.RiseBy, Target = target.Id, Amount = 1, Flag = target.RiseOwnCross, Role = target.Role });
            AddAmmo(target, 1);          // cross loaded with a bullet; the hand is drawn at turn start
        }

        /// <summary>Still standing for cross rules and match scoring: living, or a dead man with a rise waiting.</summary>
        private static bool Standing(PlayerState p)
        {
            return p.IsAlive || p.RisePending;
        }

        /// <summary>What the dead may do from Boot Hill, packed into one int (GhostCode). Card-shaped, because
        /// the wire vocabulary stays "play a card"; targetId carries the living seat where the act needs one.</summary>
        private ActionResult Haunt(int playerId, int targetId, int code)
        {
            if (Phase == Phase.GameOver) return ActionResult.Fail("The game is over.");
            if (playerId < 0 || playerId >= players.Count) return ActionResult.Fail("Invalid player.");
            var g = players[playerId];
            if (g.IsAlive) return ActionResult.Fail("Only the dead can do that.");
            if (g.RisePending) return ActionResult.Fail("You're about to rise – Boot Hill isn't yours yet.");

            UnpackGhost(code, out var act, out int phrase, out int subject);
            // Each act has one bit in GhostUsed, so each act can be used once per game. Seeing
            // roles works in any phase except game over. The other acts need the Playing phase and
            // a living target other than the ghost. Revenge always targets the ghost's killer and
            // removes one of their loaded chambers.
            int bit = 1 << (int)act;
            if ((g.GhostUsed & bit) != 0) return ActionResult.Fail("You've used that from Boot Hill already.");
            if (act == GhostAct.SeeRoles)
            {
                if (!Config.GhostsSeeRoles || Config.FreeForAll) return ActionResult.Fail("No looking behind the curtain in this game.");
                g.GhostUsed |= bit;
                Emit(new GameEvent { Type = GameEventType.GhostActed, Actor = g.Id, Target = -1, Amount = (int)act });
                return ActionResult.Ok;
            }
            if (Phase != Phase.Playing) return ActionResult.Fail("Not now – the table is busy.");
            if (act == GhostAct.Revenge) targetId = g.KilledBy;   // they went down to someone: that's who
            var who = targetId >= 0 && targetId < players.Count ? players[targetId] : null;
            if (who == null || !who.IsAlive || who == g)
                return ActionResult.Fail(act == GhostAct.Revenge ? "Whoever took you down isn't at the table any more." : "Pick a living player.");
            string words = null;
            switch (act)
            {
                case GhostAct.ColdBreath:
                    if (who.Chilled) return ActionResult.Fail("They're shivering already.");
                    who.Chilled = true;
                    break;
                case GhostAct.Whisper:
                    // phrase indexes GhostWhispers, which holds six formats, so 6 and 7 are
                    // refused even though the packing allows them. The subject must be living and
                    // not the one hearing it. The whisper text is phrase and subject joined by a
                    // colon, sent with TextPrivate set.
                    if (phrase < 0 || phrase >= GhostWhispers.Length) return ActionResult.Fail("Pick what to whisper.");
                    if (subject < 0 || subject >= players.Count || !players[subject].IsAlive || subject == who.Id)
                        return ActionResult.Fail("Whisper about another living player.");
                    words = phrase + ":" + subject;
                    break;
            }
            g.GhostUsed |= bit;
            Emit(new GameEvent { Type = GameEventType.GhostActed, Actor = g.Id, Target = who.Id, Amount = (int)act, Text = words, TextPrivate = act == GhostAct.Whisper });
            if (act == GhostAct.Revenge) AddAmmo(who, -1);
            return ActionResult.Ok;
        }

        /// <summary>The ghost's private words: {0} is the player whispered about. Literal format strings – the game
        /// engine stays language-free.</summary>
        public static readonly string[] GhostWhispers =
        {
            "Trust {0}.",                       // 0
            "Don't trust {0}.",                 // 1
            "{0} has something up the sleeve.", // 2
            "Watch your back – {0}.",           // 3
            "{0} is on your side.",             // 4
            "{0} is lying to you.",             // 5
        };

        /// <summary>
        /// Plays a one-shot card: it leaves the hand for the discard pile, and a CardPlayed event
        /// names the optional target and text.
        /// </summary>
        private void PlayBrown(PlayerState p, CardInstance card, int target = -1, string text = null)
        {
            p.HandInternal.Remove(card);
            discard.Add(card);
            Emit(new GameEvent { Type = GameEventType.CardPlayed, Actor = p.Id, Target = target, Card = card, Text = text });
        }

        /// <summary>
        /// The card leaves the player's hand and is laid on the owner's table. That can be another
        /// player's table, for hostile cards such as the hogtie or the snake.
        /// </summary>
        private void Equip(PlayerState p, CardInstance card, PlayerState owner)
        {
            p.HandInternal.Remove(card);
            owner.EquipmentInternal.Add(card);
            Emit(new GameEvent { Type = GameEventType.CardEquipped, Actor = p.Id, Target = owner.Id, Card = card });
        }

        /// <summary>
        /// Stops quietly when the deck and discard are both empty, so fewer than count cards may
        /// arrive.
        /// </summary>
        private void DrawCards(PlayerState p, int count, bool emit = true)
        {
            for (int i = 0; i < count; i++)
            {
                var card = DrawFromDeck();
                if (card == null) return;
                p.HandInternal.Add(card);
                if (emit) Emit(new GameEvent { Type = GameEventType.CardDrawn, Actor = p.Id, Card = card, CardsPublic = false });
            }
        }

        /// <summary>
        /// Order matters. A Bible on the table absorbs a blow that would kill, before anything
        /// else. The bounty is read before life drops. Credited damage is capped at the life the
        /// target had and is not counted during High Noon; example: 3 damage to a player on 2
        /// credits 2. Nuggets and bounty cards go only to a living source other than the target.
        /// </summary>
        private void Damage(PlayerState target, int amount, int sourceId)
        {
            // -1 is "no shooter" (a Dynamite catch, a backfired accusation): nobody gets the credit
            if (!target.IsAlive || Phase == Phase.GameOver) return;
            if (target.Life - amount <= 0)
            {
                var bible = target.EquipmentInternal.FirstOrDefault(c => c.Def.Effect == CardEffect.Bible);   // saves them as they fall
                if (bible != null)
                {
                    target.EquipmentInternal.Remove(bible);
                    discard.Add(bible);
                    Emit(new GameEvent { Type = GameEventType.BibleSaved, Actor = target.Id, Target = sourceId, Card = bible });
                    return;
                }
            }
            bool onBounty = sourceId >= 0 && sourceId != target.Id && BountyOn == target.Id;   // shooting the wanted player
            if (sourceId >= 0 && sourceId != target.Id && sourceId < damageDealt.Length && !IsHighNoon)
                damageDealt[sourceId] += Math.Max(0, Math.Min(amount, target.Life));
            target.Life -= amount;
            Emit(new GameEvent { Type = GameEventType.Damaged, Actor = sourceId, Target = target.Id, Amount = amount });
            if (Config.BlackMarket && sourceId >= 0 && sourceId != target.Id && players[sourceId].IsAlive)
                AddNuggets(players[sourceId], Config.HitNuggets, "hit");
            if (onBounty && players[sourceId].IsAlive)
            {
                Emit(new GameEvent { Type = GameEventType.BountyCollected, Actor = sourceId, Target = target.Id, Amount = Config.FfaBountyItems });
                DrawCards(players[sourceId], Config.FfaBountyItems);   // drawn even if the shot kills them
            }

            if (target.Life <= 0)
            {
                // With automatic Whiskey on, Whiskeys in hand are spent one at a time until life
                // is above 0. This does not happen for a Giant, or when two or fewer are alive,
                // the dying player included. Example: life 1 hit for 2 drops to −1, and two
                // Whiskeys bring it back to 1.
                if (Config.AutoBeerOnDeath && !target.Has(Ability.Giant) && Rules.AliveCount(players) > 2)
                {
                    // A Whiskey in hand heals 1 and keeps them alive – not once only two are left.
                    while (target.Life <= 0)
                    {
                        var beer = target.HandInternal.FirstOrDefault(c => c.Def.Effect == CardEffect.Beer);
                        if (beer == null) break;
                        target.HandInternal.Remove(beer);
                        discard.Add(beer);
                        target.Life += 1;
                        Emit(new GameEvent { Type = GameEventType.BeerSaved, Actor = target.Id, Card = beer });
                        GetTipsy(target);
                        if (target.Has(Ability.Bartender)) AddAmmo(target, 1);
                        SmashBottle(target);
                    }
                }
                if (target.Life <= 0) Eliminate(target, sourceId);
            }
        }

        private void Heal(PlayerState p, int amount)
        {
            // Capped at maximum life, and a heal that adds nothing emits no event. Example: a
            // player at 3 of 4 healed by 2 gains only 1.
            int actual = Math.Min(amount, p.MaxLife - p.Life);
            if (actual <= 0) return;
            p.Life += actual;
            Emit(new GameEvent { Type = GameEventType.Healed, Actor = p.Id, Amount = actual });
        }

        private void Eliminate(PlayerState target, int killerId, string why = null)
        {
            // A player who was already revived is dying a second time. No cross can bring them
            // back, and after the win check no rewards are paid. Otherwise a laid-out cross queues
            // their rise, except during High Noon or for the Marshal. Their hand and table are
            // discarded either way, and undelivered purchases are dropped.
            bool dyingAgain = target.Revived;               // a second down is a second down, however it happens
            bool crossLaidOut = !dyingAgain && !IsHighNoon && target.Role != Role.Marshal && Rules.HasEquipment(target, CardEffect.Cross);
            target.Life = 0;
            target.IsAlive = false;
            target.Risen = false;
            target.Chilled = false;
            target.KilledBy = killerId != target.Id ? killerId : -1;   // a backfired accusation is no killer's credit
            Emit(new GameEvent { Type = GameEventType.PlayerEliminated, Actor = killerId, Target = target.Id, Role = target.Role, Text = why });
            bool wasWanted = Rules.HasEquipment(target, CardEffect.Wanted);   // read before their table is cleared

            // Their cards die with them.
            target.Ammo = 0;
            target.CoverLeft = 0;
            target.Drunk = false;
            target.BribedBy = -1;
            EndBribes(target.Id);
            if (BlackoutBy == target.Id) EndBlackout();
            foreach (var c in target.HandInternal.Concat(target.EquipmentInternal).ToList())
            {
                discard.Add(c);
                Emit(new GameEvent { Type = GameEventType.CardDiscarded, Actor = target.Id, Card = c });
            }
            target.HandInternal.Clear();
            target.EquipmentInternal.Clear();
            target.PendingInternal.Clear();
            if (crossLaidOut) AwaitRise(target, target.Id, true);   // they hold their own cross: back at their next turn

            // The win check runs before rewards and counts a pending rise as standing, so a player
            // with a cross laid out keeps their side alive.
            if (CheckWin()) return;
            if (dyingAgain) return;   // a second death pays no rewards

            // Every living Undertaker heals 1 at a death.
            foreach (var u in players.Where(x => x.IsAlive && x.Has(Ability.Undertaker))) Heal(u, 1);

            var killer = killerId >= 0 ? players[killerId] : null;
            if (killer != null && killer != target) takedowns[killer.Id]++;   // whoever did the killing

            // The takedown counter above counts even when the killer is already dead; the rewards
            // below need a living killer. The wanted poster pays on top of the role reward. Then
            // at most one of these applies: a Gunslinger kill, a team-duel enemy kill, team-duel
            // friendly fire, a Bandit kill, or the Marshal shooting a Ranger.
            if (killer != null && killer.IsAlive)
            {
                if (Config.BlackMarket && killer != target)
                    AddNuggets(killer, Config.TakedownNuggets, "takedown");
                if (wasWanted)
                {
                    DrawCards(killer, 3);
                    AddAmmo(killer, 2);
                }
                if (target.Role == Role.Gunslinger && killer != target)
                {
                    DrawCards(killer, Config.FfaTakedownItems);
                    AddAmmo(killer, Config.FfaTakedownAmmo);
                }
                else if (Config.TeamDuel && killer != target && target.Role != killer.Role)
                {
                    DrawCards(killer, Config.TeamTakedownItems);     // the other side's commission
                    AddAmmo(killer, Config.TeamTakedownAmmo);
                }
                else if (Config.TeamDuel && killer != target)
                {
                    LoseEverything(killer);                            // shot your own side
                }
                else if (target.Role == Role.Bandit)
                {
                    DrawCards(killer, Config.BanditBounty);
                    AddAmmo(killer, Config.BountyAmmo);
                }
                else if (target.Role == Role.Ranger && killer.Role == Role.Marshal)
                {
                    LoseEverything(killer);                            // shot the law
                }
            }
        }

        /// <summary>The penalty for shooting your own side: every loaded chamber and every card.</summary>
        private void LoseEverything(PlayerState killer)
        {
            // Adding −MaxAmmo always empties the revolver because AddAmmo clamps at 0. Cards are
            // discarded, but nuggets are kept.
            AddAmmo(killer, -Config.MaxAmmo);
            foreach (var c in killer.HandInternal.Concat(killer.EquipmentInternal).ToList())
            {
                discard.Add(c);
                Emit(new GameEvent { Type = GameEventType.CardDiscarded, Actor = killer.Id, Card = c });
            }
            killer.HandInternal.Clear();
            killer.EquipmentInternal.Clear();
        }

        /// <summary>The peddler's current stock.</summary>
        public IReadOnlyList<CardDef> MarketOffers { get { return marketOffers; } }

        private void AddNuggets(PlayerState p, int amount, string why)
        {
            // Nuggets never go below 0. A zero change does nothing, and the event goes only to the
            // owner.
            if (amount == 0) return;
            p.Nuggets = Math.Max(0, p.Nuggets + amount);
            Emit(new GameEvent { Type = GameEventType.NuggetsChanged, Actor = p.Id, ActorOnly = true, Amount = p.Nuggets, Text = why });
        }

        /// <summary>The peddler restocks once every living player has had a turn since the last restock, then hands
        /// this player what they bought.</summary>
        private void MarketTurn(PlayerState current)
        {
            // Restocks when the offers are empty or the counter reaches the number of living
            // players. The new stock is Config.MarketOffers entries drawn with marketRng from the
            // catalog without Gold Pan. Whatever this player bought during others' turns is then
            // moved into their hand.
            if (!Config.BlackMarket) return;
            if (marketOffers.Count == 0 || ++marketTurns >= Rules.AliveCount(players))
            {
                marketTurns = 0;
                marketOffers.Clear();
                var stock = Catalog.Where(d => d.Effect != CardEffect.GoldPan).ToList();   // nugget money, not a deck card
                marketRng.Shuffle(stock);
                marketOffers.AddRange(stock.Take(Config.MarketOffers));
                Emit(new GameEvent { Type = GameEventType.MarketRestocked, Text = string.Join(",", marketOffers.Select(d => d.Id)) });
            }
            foreach (var held in current.PendingInternal)
            {
                current.HandInternal.Add(held);
                Emit(new GameEvent { Type = GameEventType.MarketDelivered, Actor = current.Id, ActorOnly = true, Card = held });
            }
            current.PendingInternal.Clear();
        }

        /// <summary>
        /// Buying is an off-turn move. It needs the Playing phase, a living, untied buyer who is
        /// not the current player, one purchase per round and enough nuggets. The bought card is a
        /// new copy, not taken from the deck, and it waits in PendingInternal until the buyer's
        /// next turn start.
        /// </summary>
        private ActionResult BuyFromMarket(int playerId, int index)
        {
            if (!Config.BlackMarket) return ActionResult.Fail("There's no peddler at this table.");
            var check = CheckCheating(playerId);
            if (!check.Success) return check;
            var p = players[playerId];
            if (CurrentPlayer == playerId) return ActionResult.Fail("The peddler deals only while someone else has the table's eyes – not on your turn.");
            // BoughtThisRound is cleared at the buyer's own turn start, so a round here runs from
            // one of their turns to the next.
            if (p.BoughtThisRound) return ActionResult.Fail("One deal per round – the peddler doesn't want to draw attention.");
            if (index < 0 || index >= marketOffers.Count) return ActionResult.Fail("The peddler doesn't have that.");
            var def = marketOffers[index];
            int price = CardCatalog.MarketPrice(def);
            if (p.Nuggets < price) return ActionResult.Fail(Loc.Pack("Not enough gold: {0} costs {1} nuggets.", (object)def.Name, price));
            // A fresh copy from the peddler's own stock.
            var bought = new CardInstance(nextUid++, def, (Suit)(nextUid % 4), 2 + nextUid % 13);
            p.PendingInternal.Add(bought);   // it lands at the buyer's next turn start
            p.BoughtThisRound = true;
            AddNuggets(p, -price, "buy");
            Emit(new GameEvent { Type = GameEventType.MarketBought, Actor = playerId, ActorOnly = true, Card = bought, Amount = price });
            return ActionResult.Ok;
        }

        public int DamageDealt(int playerId)
        {
            // Out-of-range ids read as 0.
            return playerId >= 0 && playerId < damageDealt.Length ? damageDealt[playerId] : 0;
        }

        public int TakedownsOf(int playerId)
        {
            return playerId >= 0 && playerId < takedowns.Length ? takedowns[playerId] : 0;
        }

        /// <summary>Free-for-all bounty: the living player with the most takedowns wears a price on their head.
        /// No kills yet, or a tie at the top, and nobody wears one (-1).</summary>
        public int BountyOn
        {
            // Example: living takedowns A 2, B 2, C 3. A leads, B ties, then C takes the lead and
            // clears the tie, so C wears the bounty. With only A 2 and B 2, the tie stands and
            // nobody wears it.
            get
            {
                if (!Config.FreeForAll || Phase == Phase.GameOver) return -1;
                int best = 0, who = -1; bool tied = false;
                foreach (var p in players)
                    if (p.IsAlive)
                    {
                        int k = takedowns[p.Id];
                        if (k > best) { best = k; who = p.Id; tied = false; }
                        else if (k == best && k > 0) tied = true;
                    }
                return tied ? -1 : who;
            }
        }

        /// <summary>
        /// Uses Standing, so a pending rise still counts. A free-for-all ends at one or none
        /// standing, and a team duel ends when a colour is gone. The standard game ends when the
        /// Marshal is gone, with the Drifter winning only when alone, or when no Bandit or Drifter
        /// stands.
        /// </summary>
        private bool CheckWin()
        {
            if (Phase == Phase.GameOver) return true;
            var alive = players.Where(Standing).ToList();
            if (Config.FreeForAll)
            {
                if (alive.Count > 1) return false;
                EndGame(Role.Gunslinger, alive.Count == 1 ? alive[0].Name + " is the last one standing." : "Nobody walks out.");
                return true;
            }
            if (Config.TeamDuel)
            {
                bool redAlive = alive.Any(p => p.Role == Role.Red);
                bool blueAlive = alive.Any(p => p.Role == Role.Blue);
                if (redAlive && blueAlive) return false;
                EndGame(redAlive ? Role.Red : (blueAlive ? Role.Blue : TeamAhead()),
                        redAlive ? "The Blues are done for." : (blueAlive ? "The Reds are done for." : "Nobody walks out."));
                return true;
            }
            if (!alive.Any(p => p.Role == Role.Marshal))
            {
                // the Outlaw wins only when it's down to them alone
                if (alive.Count == 1 && alive[0].Role == Role.Drifter) EndGame(Role.Drifter, "The Outlaw is the last one standing.");
                else EndGame(Role.Bandit, "The Marshal has fallen.");
                return true;
            }
            if (!alive.Any(p => p.Role == Role.Bandit || p.Role == Role.Drifter)) { EndGame(Role.Marshal, players.Any(p => p.Role == Role.Drifter) ? "The Bandits and the Outlaw are done for." : "The Bandits are done for."); return true; }
            return false;
        }

        /// <summary>The colour ahead: more players standing, then more life, then more damage dealt.</summary>
        private Role TeamAhead()
        {
            // Ties fall through in order; if every measure ties, Red is named.
            int Left(Role r) => players.Count(p => p.Role == r && Standing(p));
            int Lives(Role r) => players.Where(p => p.Role == r && Standing(p)).Sum(p => p.Life);
            int Damage(Role r) => players.Where(p => p.Role == r).Sum(p => DamageDealt(p.Id));
            int standingDiff = Left(Role.Red) - Left(Role.Blue);
            if (standingDiff != 0) return standingDiff > 0 ? Role.Red : Role.Blue;
            int lifeDiff = Lives(Role.Red) - Lives(Role.Blue);
            if (lifeDiff != 0) return lifeDiff > 0 ? Role.Red : Role.Blue;
            return Damage(Role.Blue) > Damage(Role.Red) ? Role.Blue : Role.Red;   // damage done breaks it; a dead match favours Red
        }

        private void EndGame(Role winner, string reason)
        {
            Phase = Phase.GameOver;
            Request = null;
            massQueue.Clear();
            List<int> winners;
            // The winners depend on the role. Gunslinger means the standing players with the
            // highest life, possibly several. Marshal takes in every Marshal and Ranger, standing
            // or not. Drifter means only a standing Drifter. Red, Blue or Bandit means every
            // player of that role.
            if (winner == Role.Gunslinger)
            {
                // The standing players with the most life win.
                var alive = players.Where(Standing).ToList();
                int best = alive.Count > 0 ? alive.Max(p => p.Life) : 0;
                winners = alive.Where(p => p.Life == best).Select(p => p.Id).ToList();
            }
            else
                winners = players.Where(p => winner == Role.Marshal ? (p.Role == Role.Marshal || p.Role == Role.Ranger)
                    : winner == Role.Drifter ? (p.Role == Role.Drifter && Standing(p))
                    : p.Role == winner).Select(p => p.Id).ToList();
            Result = new GameResult(winner, winners, reason);
            Emit(new GameEvent { Type = GameEventType.GameOver, Role = winner, Text = reason });
        }

        /// <summary>
        /// The gate for off-turn moves (accuse, sleeve, market): any living, untied player may act
        /// while the game is in the Playing phase.
        /// </summary>
        private ActionResult CheckCheating(int playerId)
        {
            if (Phase == Phase.GameOver) return ActionResult.Fail("The game is over.");
            if (Phase == Phase.CharacterSelection) return ActionResult.Fail("Everyone picks a character first.");
            if (Phase != Phase.Playing) return ActionResult.Fail("Not now – the table is waiting for an answer.");
            if (playerId < 0 || playerId >= players.Count || !players[playerId].IsAlive) return ActionResult.Fail("You're out of the game.");
            if (Rules.HasEquipment(players[playerId], CardEffect.Jail)) return ActionResult.Fail("Not with your hands tied.");
            return ActionResult.Ok;
        }

        /// <summary>
        /// The gate for the current player's moves. It checks phase and seat but not whether the
        /// player is alive.
        /// </summary>
        private ActionResult CheckPlaying(int playerId)
        {
            if (Phase == Phase.GameOver) return ActionResult.Fail("The game is over.");
            if (Phase == Phase.CharacterSelection) return ActionResult.Fail("Everyone picks a character first.");
            if (Phase == Phase.Responding) return ActionResult.Fail("Waiting for an answer.");
            if (playerId != CurrentPlayer) return ActionResult.Fail("It's not your turn.");
            return ActionResult.Ok;
        }

        /// <summary>
        /// Yields living players in seat order, starting with from itself if alive and wrapping
        /// once; callers skip the first to leave out the actor.
        /// </summary>
        private IEnumerable<PlayerState> AliveFrom(int from)
        {
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[(from + i) % players.Count];
                if (p.IsAlive) yield return p;
            }
        }

        /// <summary>With broken bottles on, a drink hands the drinker a fresh Stampede card that never goes back
        /// into the deck.</summary>
        private void SmashBottle(PlayerState drinker)
        {
            // The new card is built fresh, not drawn, and is recorded in brokenBottles so
            // DrawFromDeck leaves it out of any reshuffle.
            if (!Config.BrokenBottle || !drinker.IsAlive || drinker.Life <= 0) return;   // a corpse has nothing to drop
            var bottle = new CardInstance(nextUid++, CardCatalog.Stampede, (Suit)(nextUid % 4), 2 + nextUid % 13);
            brokenBottles.Add(bottle.Uid);                       // never reshuffled into the deck
            drinker.HandInternal.Add(bottle);
            Emit(new GameEvent { Type = GameEventType.CardDrawn, Actor = drinker.Id, Card = bottle, Text = "bottle" });
        }

        /// <summary>Whether a card was handed out by a broken bottle this game.</summary>
        public bool IsBrokenBottle(int uid) { return brokenBottles.Contains(uid); }

        /// <summary>
        /// Draws from the end of the list. When the deck is empty, the discard pile minus bottle
        /// cards is reshuffled with rng into a new deck. The bottle cards are cleared along with
        /// the rest of the discard, so they leave play.
        /// </summary>
        private CardInstance DrawFromDeck()
        {
            if (deck.Count == 0 && discard.Count > 0)
            {
                deck.AddRange(discard.Where(c => !brokenBottles.Contains(c.Uid)));   // bottle cards stay out
                discard.Clear();
                rng.Shuffle(deck);
            }
            if (deck.Count == 0) return null;
            var card = deck[deck.Count - 1];
            deck.RemoveAt(deck.Count - 1);
            return card;
        }

        /// <summary>
        /// Returns the next Standing seat in seat order, so a dead player waiting to rise still
        /// gets a turn. With nobody else standing it returns from.
        /// </summary>
        private int NextAlive(int from)
        {
            for (int i = 1; i <= players.Count; i++)
            {
                int id = (from + i) % players.Count;
                if (Standing(players[id])) return id;
            }
            return from;
        }

        /// <summary>
        /// The log is append-only, and GetEventsFor reads it by index.
        /// </summary>
        private void Emit(GameEvent e)
        {
            events.Add(e);
        }

        // ------------------------------------------------------------------
        // Test seams (internal). They rig a game into a known state.
        // ------------------------------------------------------------------

        internal void TestStart(params string[] characterIds)
        {
            // Replaces each offer with one fixed character, falling back to the catalog id "tom"
            // when no id is given, and chooses it through the normal path, so the last choice
            // starts play.
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                p.OfferInternal.Clear();
                p.OfferInternal.Add(CharacterCatalog.ById(i < characterIds.Length ? characterIds[i] : "tom"));
                var r = ChooseCharacter(i, p.OfferInternal[0].Id);
                if (!r.Success) throw new InvalidOperationException(r.Error);
            }
        }

        /// <summary>
        /// The old hand goes to the discard pile; the new cards are created with fresh uids and no
        /// events.
        /// </summary>
        internal void TestSetHand(int playerId, params CardDef[] defs)
        {
            var p = players[playerId];
            discard.AddRange(p.HandInternal);
            p.HandInternal.Clear();
            foreach (var d in defs) p.HandInternal.Add(new CardInstance(nextUid++, d, Suit.Hearts, 2));
        }

        /// <summary>
        /// Lays a fresh card on the table without an event or any rule checks.
        /// </summary>
        internal CardInstance TestEquip(int playerId, CardDef def)
        {
            var card = new CardInstance(nextUid++, def, Suit.Hearts, 2);
            players[playerId].EquipmentInternal.Add(card);
            return card;
        }

        /// <summary>
        /// Each queued value is used by the next Spin, in order.
        /// </summary>
        internal void TestSetSpin(int chamber)
        {
            forcedSpins.Enqueue(chamber);
        }

        /// <summary>
        /// Eliminates with no killer and runs the full elimination path, including the win check.
        /// </summary>
        internal void TestEliminate(int playerId)
        {
            Eliminate(players[playerId], -1);
        }

        /// <summary>Overrides the dealt roles (index = seat). For rigging rule tests, not for play.</summary>
        internal void TestSetRoles(params Role[] roles)
        {
            // Changes roles after dealing; life and ammo already set by ChooseCharacter are not
            // recalculated.
            for (int i = 0; i < roles.Length; i++) players[i].Role = roles[i];
        }

        internal void TestSetLife(int playerId, int life)
        {
            // Sets life directly, with no clamp, event or death handling.
            players[playerId].Life = life;
        }

        internal void TestSetAmmo(int playerId, int ammo)
        {
            players[playerId].Ammo = ammo;
        }

        /// <summary>
        /// Puts the hand back on top of the deck, so the next draws return those cards, last one
        /// first.
        /// </summary>
        internal void TestClearHand(int playerId)
        {
            var p = players[playerId];
            deck.AddRange(p.HandInternal);
            p.HandInternal.Clear();
        }

        /// <summary>
        /// Tops up from the deck without events or reshuffling, and stops when the deck is empty.
        /// </summary>
        internal void TestFillHand(int playerId, int count)
        {
            var p = players[playerId];
            while (p.HandInternal.Count < count && deck.Count > 0)
            {
                p.HandInternal.Add(deck[deck.Count - 1]);
                deck.RemoveAt(deck.Count - 1);
            }
        }

        /// <summary>
        /// What follows the final discard of a Discard request.
        /// </summary>
        private enum AfterDiscard
        {
            ResumePlay,
            FinishTurn,
        }

        /// <summary>
        /// Which mass effect massQueue is serving; ContinueRequests switches on it.
        /// </summary>
        private enum MassKind
        {
            None,
            Volley,
            Stampede,
            Store,
            Blast,
        }
    }
}
