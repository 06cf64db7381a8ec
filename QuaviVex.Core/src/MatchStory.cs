using System.Collections.Generic;
using System.Linq;

namespace QuaviVex.Core {
    /// <summary>
    /// The post-match story a table wants to tell: the moments it remembers and
    /// the awards it shares out. Pure observation over a fold of game events —
    /// the same sequence every replica saw, so every peer computes the same
    /// story with no extra wire data.
    /// </summary>
    public sealed class MatchStory {
        /// <summary>
        /// Moments() never returns more than this many, however many were noted.
        /// </summary>
        public const int MaxMoments = 5;
        public const int MaxAwards = 4;

        public enum MomentKind { FirstBlood, Takedown, CaughtCheating, BibleSaved, Revived, TrapSprung, HighNoon }
        public enum AwardKind { Gunslinger, Undertaker, EagleEye, NineLives, Slippery, ToughHide, LadyLuck, Jinxed, FalseAlarm }

        /// <summary>
        /// One remembered event. Actor and Target stay -1 when the event has none.
        /// </summary>
        public sealed class Moment {
            public MomentKind Kind;
            public int Actor = -1;    // the lead of the moment (shooter, reviver…)
            public int Target = -1;   // its subject when there is one (target, caught player…)
            public int Turn;          // when it happened, for caption wording
            /// <summary>
            /// Each event notes at most one moment, so Seq is unique within a match and tie-breaks
            /// never depend on list order.
            /// </summary>
            internal int Seq;         // arrival order, to settle ties deterministically
        }

        public sealed class Award {
            public AwardKind Kind;
            public int Player;
            public int Value;         // the number the caption shows
        }

        /// <summary>Per-player tallies the recap shows.</summary>
        public sealed class PlayerStats {
            public int Turns;                 // turns this player started
            public int Shots;                 // shots fired
            public int Hits;                  // shots that drew blood
            public int LivesTaken;            // lives shot off their victims
            public int LivesLost;             // lives off them, for whatever cause
            public int Takedowns;             // players shot out
            public int Dodges;                // dodge responses and cover hits
            public int ItemsUsed;             // public cards played, equipped or answered with
            public string FavouriteItem;      // the card name used most
            public int FavouriteCount;

            /// <summary>
            /// The favourite changes only when a count strictly passes the best, so on a tie the
            /// card that reached it first stays. Playing A, B, B, A keeps B at 2.
            /// </summary>
            internal void Used(CardDef def) {
                if (def == null) return;
                ItemsUsed++;
                if (!Items.TryGetValue(def.Name, out int n)) ItemOrder.Add(def.Name);
                Items[def.Name] = n + 1;
                if (n + 1 > FavouriteCount) { FavouriteCount = n + 1; FavouriteItem = def.Name; }
            }
            internal readonly Dictionary<string, int> Items = new Dictionary<string, int>();
            internal readonly List<string> ItemOrder = new List<string>();  // first-use order
        }

        readonly Dictionary<int, PlayerStats> stats = new Dictionary<int, PlayerStats>();
        /// <summary>
        /// Reading creates an entry, so asking about any non-negative player adds a zero row.
        /// </summary>
        PlayerStats StatsFor(int player) {
            if (!stats.TryGetValue(player, out PlayerStats s)) stats[player] = s = new PlayerStats();
            return s;
        }
        /// <summary>A player's tallies — zeros for a negative player id.</summary>
        public PlayerStats StatsOf(int player) => player >= 0 ? StatsFor(player) : new PlayerStats();
        public bool Over { get; private set; }

        // Awards in priority order, each with the least tally that earns it.
        static readonly (AwardKind kind, int min)[] AwardOrder = {
            (AwardKind.Gunslinger, 3), (AwardKind.Undertaker, 2), (AwardKind.EagleEye, 1),
            (AwardKind.NineLives, 1), (AwardKind.Slippery, 3), (AwardKind.ToughHide, 3),
            (AwardKind.LadyLuck, 2), (AwardKind.Jinxed, 2), (AwardKind.FalseAlarm, 2),
        };

        readonly List<Moment> moments = new List<Moment>();
        readonly Dictionary<AwardKind, Dictionary<int, int>> tally = new Dictionary<AwardKind, Dictionary<int, int>>();
        readonly HashSet<int> fallen = new HashSet<int>();
        int turn, seq;
        bool bloodDrawn;

        void Reset() {
            moments.Clear(); tally.Clear(); stats.Clear(); fallen.Clear();
            turn = seq = 0; bloodDrawn = false; Over = false;
        }

        /// <summary>
        /// Negative players and zero or negative amounts are ignored, so an empty event never
        /// creates a tally row that could enter a tie.
        /// </summary>
        void Add(AwardKind kind, int player, int n = 1) {
            if (player < 0 || n <= 0) return;
            if (!tally.TryGetValue(kind, out Dictionary<int, int> t))
                tally[kind] = t = new Dictionary<int, int>();
            t.TryGetValue(player, out int cur);
            t[player] = cur + n;
        }

        int Get(AwardKind kind, int player)
            => tally.TryGetValue(kind, out Dictionary<int, int> t)
               && t.TryGetValue(player, out int v) ? v : 0;

        void Note(MomentKind kind, int actor, int target)
            => moments.Add(new Moment { Kind = kind, Actor = actor, Target = target, Turn = turn, Seq = seq });

        /// <summary>Fold a batch of events in (batches arrive in turn order).</summary>
        public void Feed(IEnumerable<GameEvent> events) {
            // Null events are skipped without taking a sequence number.
            foreach (GameEvent e in events) {
                if (e == null) continue;
                // Seq is bumped before handling, so GameStarted's reset leaves it at 0 and the
                // first event after it gets 1.
                seq++;
                Handle(e);
            }
        }

        void Handle(GameEvent e) {
            switch (e.Type) {
                case GameEventType.GameStarted:
                    // Everything folded before a start is dropped, so one instance can follow
                    // several matches.
                    Reset();
                    return;
                case GameEventType.TurnStarted:
                    // The turn counter advances even when the turn has no actor.
                    turn++;
                    if (e.Actor >= 0) StatsFor(e.Actor).Turns++;
                    return;

                case GameEventType.Fired:
                    if (e.Actor >= 0) StatsFor(e.Actor).Shots++;
                    return;
                case GameEventType.AmmoChanged:
                case GameEventType.TurnEnded:
                case GameEventType.StoreRevealed:
                case GameEventType.StorePicked:
                case GameEventType.DynamitePassed:
                case GameEventType.JailSkipped:
                case GameEventType.ResponseRequested:
                case GameEventType.Healed:
                case GameEventType.CharactersOffered:
                case GameEventType.CharacterChosen:
                case GameEventType.CardDrawn:
                case GameEventType.Sleeved:
                    return;

                case GameEventType.CardPlayed:
                case GameEventType.CardEquipped:
                case GameEventType.BeerSaved:
                    // Only cards flagged public and not actor-only are counted, so every peer
                    // tallies the same cards.
                    if (e.Actor >= 0 && e.Card != null && e.CardsPublic && !e.ActorOnly) StatsFor(e.Actor).Used(e.Card.Def);
                    if (e.Type == GameEventType.BeerSaved) Add(AwardKind.NineLives, e.Actor);
                    return;

                case GameEventType.Damaged:
                    // Lives lost and ToughHide count every damage, including self-inflicted or
                    // sourceless damage.
                    if (e.Target >= 0) StatsFor(e.Target).LivesLost += e.Amount;
                    if (e.Actor >= 0 && e.Actor != e.Target) {
                        // Counted once per damage event, while LivesTaken and Gunslinger add the
                        // full amount.
                        StatsFor(e.Actor).Hits++;                // blood drawn: an actor exists and isn't the target
                        StatsFor(e.Actor).LivesTaken += e.Amount;
                        Add(AwardKind.Gunslinger, e.Actor, e.Amount);
                        // first blood, unless it just follows a caught cheat of the same pair this turn
                        if (!bloodDrawn) {
                            // Set even when the moment is suppressed, so a caught cheat answered
                            // by a shot uses up first blood rather than telling it twice.
                            bloodDrawn = true;
                            Moment last = moments.Count > 0 ? moments[moments.Count - 1] : null;
                            bool thisTurn = last != null && last.Kind == MomentKind.CaughtCheating
                                            && last.Actor == e.Actor && last.Target == e.Target && last.Turn == turn;
                            if (!thisTurn) Note(MomentKind.FirstBlood, e.Actor, e.Target);
                        }
                    }
                    Add(AwardKind.ToughHide, e.Target, e.Amount);
                    return;

                case GameEventType.PlayerEliminated:
                    // Fallen players are left out of ToughHide until revived.
                    fallen.Add(e.Target);
                    if (e.Actor >= 0 && e.Actor != e.Target) {
                        Add(AwardKind.Undertaker, e.Actor);
                        StatsFor(e.Actor).Takedowns++;
                    }
                    // Noted even without an outside shooter, but only a different actor earns
                    // Undertaker and a takedown.
                    Note(MomentKind.Takedown, e.Actor, e.Target);
                    return;

                case GameEventType.Accused:
                    if (e.Flag) {
                        Add(AwardKind.EagleEye, e.Actor);
                        Note(MomentKind.CaughtCheating, e.Actor, e.Target);
                    } else Add(AwardKind.FalseAlarm, e.Actor);
                    return;

                case GameEventType.Responded:
                    if (e.Card != null && e.Actor >= 0 && e.CardsPublic && !e.ActorOnly) StatsFor(e.Actor).Used(e.Card.Def);
                    // With no card the comparison is false, so nothing is counted.
                    if (e.Card?.Def.Effect == CardEffect.Dodge) {
                        Add(AwardKind.Slippery, e.Actor);
                        if (e.Actor >= 0) StatsFor(e.Actor).Dodges++;
                    }
                    return;
                case GameEventType.CoverHit:
                    Add(AwardKind.Slippery, e.Actor);
                    if (e.Actor >= 0) StatsFor(e.Actor).Dodges++;
                    return;
                case GameEventType.CardFlipped:
                    Add(e.Flag ? AwardKind.LadyLuck : AwardKind.Jinxed, e.Actor);
                    return;

                case GameEventType.Revived:
                    // A revived player can win ToughHide again.
                    fallen.Remove(e.Target);
                    Add(AwardKind.NineLives, e.Target);
                    Note(MomentKind.Revived, e.Actor, e.Target);
                    return;
                case GameEventType.BibleSaved:
                    Add(AwardKind.NineLives, e.Actor);
                    Note(MomentKind.BibleSaved, e.Actor, e.Target);
                    return;
                case GameEventType.TrapSprung:
                    Note(MomentKind.TrapSprung, e.Actor, e.Target);
                    return;
                case GameEventType.HighNoon:
                    Note(MomentKind.HighNoon, e.Actor, e.Target);
                    return;
                case GameEventType.GameOver:
                    Over = true;
                    return;
            }
        }

        /// <summary>Moments worth telling, in 5 slots: always the last takedown,
        /// then high noon, mercy and traps, the first caught cheat, other
        /// takedowns and cheats; within a rank the latest win. Told in arrival order.</summary>
        public IReadOnlyList<Moment> Moments() {
            // Null when there was no takedown. No moment equals null, so the rank falls to the
            // kind.
            Moment lastDown = moments.LastOrDefault(m => m.Kind == MomentKind.Takedown);
            Moment firstCaught = moments.FirstOrDefault(m => m.Kind == MomentKind.CaughtCheating);
            // Ranks 0 to 5: the last takedown shares rank 0 with high noon. First blood ranks
            // lowest and is the first dropped past five moments.
            return moments
                .OrderBy(m => m == lastDown ? 0 : m == firstCaught ? 2
                              : m.Kind switch {
                                  MomentKind.HighNoon => 0,
                                  MomentKind.BibleSaved or MomentKind.Revived or MomentKind.TrapSprung => 1,
                                  MomentKind.Takedown => 3,
                                  MomentKind.CaughtCheating => 4,
                                  _ => 5,
                              })
                .ThenByDescending(m => m.Seq)
                .Take(MaxMoments)
                .OrderBy(m => m.Seq)
                .ToList();
        }

        /// <summary>Up to four awards, at most one per player, in priority order,
        /// dropping undeserved ones (under threshold) and ties. ToughHide
        /// only ever names a player who has not fallen.</summary>
        public IReadOnlyList<Award> Awards() {
            var list = new List<Award>();
            var taken = new HashSet<int>();
            // Awards are tried strictly in AwardOrder, so a higher award takes the player before a
            // lower one can.
            foreach ((AwardKind kind, int min) in AwardOrder) {
                if (list.Count >= MaxAwards) break;
                if (!tally.TryGetValue(kind, out Dictionary<int, int> t) || t.Count == 0) continue;
                // Fallen players are filtered here, not in the tally, so a later revival restores
                // their score.
                var pool = t.Where(kv => kind != AwardKind.ToughHide || !fallen.Contains(kv.Key)).ToList();
                if (pool.Count == 0) continue;
                int best = pool.Max(kv => kv.Value);
                if (best < min) continue;
                var tied = pool.Where(kv => kv.Value == best).ToList();
                // A tie at the top gives the award to nobody. With Gunslinger at 4 and 4 there is
                // none, even if a third player has 3.
                if (tied.Count != 1) continue;
                int player = tied[0].Key;
                // A player who already holds an award blocks this one. It is skipped, not passed
                // to the runner-up.
                if (!taken.Add(player)) continue;
                list.Add(new Award { Kind = kind, Player = player, Value = best });
            }
            return list;
        }

        /// <summary>This player's tally for an award, 0 if none.</summary>
        public int Score(AwardKind kind, int player) => Get(kind, player);
    }
}
