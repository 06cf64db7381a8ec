using System.Collections.Generic;
using System.Linq;

namespace QuaviVex.Core {
    /// <summary>
    /// What one player is allowed to see: own hand, role and character offer;
    /// other hands only as a count; the shared table in full. Roles are shown
    /// for the viewer, the Marshal, gunslingers, dead or revived players, to a
    /// dead viewer who saw roles when ghosts may see them, and to everyone at
    /// game over.
    /// </summary>
    public sealed class PlayerView {
        public int ViewerId { get; internal set; }
        public GameConfig Config { get; internal set; }
        public IReadOnlyList<CardDef> Catalog { get; internal set; }

        // own private zone
        public Role OwnRole { get; internal set; }
        public IReadOnlyList<CardInstance> OwnHand { get; internal set; }
        // uid of the sleeved card, -1 if none
        public int OwnSleeveUid { get; internal set; } = -1;
        public bool OwnAccusedThisTurn { get; internal set; }
        public IReadOnlyList<CharacterDef> OwnOffer { get; internal set; }

        // public table
        public IReadOnlyList<PublicPlayerInfo> Players { get; internal set; }
        public int DeckCount { get; internal set; }
        public CardInstance DiscardTop { get; internal set; }
        public Phase Phase { get; internal set; }
        public int CurrentPlayer { get; internal set; }
        public int Turn { get; internal set; }

        public RequestKind RequestKind { get; internal set; }
        /// <summary>
        /// Like RequestSource, -1 means none. Seat 0 is real.
        /// </summary>
        public int Responder { get; internal set; } = -1;
        // -1 when the request has no source; 0 is a valid seat and must not be treated as empty.
        public int RequestSource { get; internal set; } = -1;
        public CardDef RequestCause { get; internal set; }
        public int RequestCount { get; internal set; }

        // public table state, -1 if none
        public int BlackoutBy { get; internal set; } = -1;

        // who holds the bounty, public state, -1 if none
        public int BountyOn { get; internal set; } = -1;

        // The Store
        public IReadOnlyList<CardInstance> Store { get; internal set; }
        // viewer-private Store state
        public int OwnNuggets { get; internal set; }
        public bool OwnBoughtThisRound { get; internal set; }
        /// <summary>
        /// Defaulted to empty lists so a view built without a game never exposes null here.
        /// </summary>
        public IReadOnlyList<CardInstance> OwnPending { get; internal set; } = new List<CardInstance>();
        public IReadOnlyList<CardDef> MarketOffers { get; internal set; } = new List<CardDef>();

        // result
        public GameResult Result { get; internal set; }

        /// <summary>
        /// Players keeps the engine's seat order, so indexing by ViewerId finds the viewer.
        /// </summary>
        public PublicPlayerInfo Self => Players[ViewerId];
        /// <summary>Your turn in the playing phase.</summary>
        public bool IsMyTurn => Phase == Phase.Playing && CurrentPlayer == ViewerId;
        public bool MustRespond => Phase == Phase.Responding && Responder == ViewerId;

        internal PlayerView() {
        }

        /// <summary>What one player may see of a game.</summary>
        internal PlayerView(Game game, int viewerId) {
            var owner = game.Players[viewerId];
            ViewerId = viewerId;
            Config = game.Config;
            Catalog = game.Catalog;
            OwnRole = owner.Role;
            // ToList copies, so the view is a snapshot and later engine moves do not change it.
            OwnHand = owner.Hand.ToList();
            // -1 whenever the sleeved card is no longer in hand, whatever SleeveUid still holds.
            OwnSleeveUid = owner.HasSleeve ? owner.SleeveUid : -1;
            OwnAccusedThisTurn = owner.AccusedThisTurn;
            OwnOffer = owner.Offer.ToList();

            bool gameOver = game.Phase == Phase.GameOver;
            // a dead viewer who saw roles keeps seeing them when ghosts may
            bool ghost = game.Config.GhostsSeeRoles
                         && owner.SawRoles && !owner.IsAlive && !owner.RisePending;
            Players = game.Players.Select(p => new PublicPlayerInfo(
                p,
                // roles shown to a ghost, for the viewer, the Marshal, gunslingers,
                // dead or revived players, and to everyone at game over
                ghost || p.Id == viewerId || p.Role == Role.Marshal || p.Role == Role.Gunslinger
                    || !p.IsAlive || p.Revived || gameOver,
                p.Id == viewerId || gameOver)).ToList();
            DeckCount = game.DeckCount;
            // Null on an empty discard pile.
            DiscardTop = game.Discard.Count > 0 ? game.Discard[game.Discard.Count - 1] : null;
            Phase = game.Phase;
            CurrentPlayer = game.CurrentPlayer;
            Turn = game.Turn;

            var req = game.Request;
            // Without a request the fields read None, -1, -1, null and 0.
            RequestKind = req?.Kind ?? RequestKind.None;
            Responder = req?.Responder ?? -1;
            RequestSource = req?.Source ?? -1;
            RequestCause = req?.Cause;
            RequestCount = req?.Count ?? 0;

            Store = game.Store.ToList();
            Result = game.Result;
            BlackoutBy = game.BlackoutBy;
            BountyOn = game.BountyOn;
            OwnNuggets = owner.Nuggets;
            OwnBoughtThisRound = owner.BoughtThisRound;
            OwnPending = owner.Pending.ToList();
            MarketOffers = game.MarketOffers.ToList();
        }
    }
}
