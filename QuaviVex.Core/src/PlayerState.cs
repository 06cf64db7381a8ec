using System.Collections.Generic;

namespace QuaviVex.Core {
    /// <summary>Everything the engine knows about a player, including private
    /// information. Writable within the engine's assembly only.
    ///
    /// Mutable zones are internal backing lists; public accessors return
    /// read-only views.</summary>
    public sealed class PlayerState : ISeatInfo {
        /// <summary>
        /// These lists are handed out directly as the read-only accessors below, so engine changes
        /// show through them at once.
        /// </summary>
        internal readonly List<CardInstance> HandInternal = new List<CardInstance>();
        internal readonly List<CardInstance> EquipmentInternal = new List<CardInstance>();
        internal readonly List<CharacterDef> OfferInternal = new List<CharacterDef>();

        public int Id { get; }
        public string Name { get; internal set; }
        public Role Role { get; internal set; }
        public CharacterDef Character { get; internal set; }
        public int Life { get; internal set; }
        public int MaxLife { get; internal set; }
        public bool IsAlive { get; internal set; } = true;
        public int ShotsThisTurn { get; internal set; }
        public int BonusShots { get; internal set; }
        public int Ammo { get; internal set; }                // Bullets count
        /// <summary>Every shot fired costs one extra Bullet.</summary>
        public bool Drunk { get; internal set; }
        public int CoverLeft { get; internal set; }
        public bool AccusedThisTurn { get; internal set; }    // one accusation per turn
        public int Nuggets { get; internal set; }             // the Store's tender
        public bool BoughtThisRound { get; internal set; }    // one purchase per round

        public IReadOnlyList<CardInstance> Hand => HandInternal;
        public IReadOnlyList<CardInstance> Equipment => EquipmentInternal;
        public IReadOnlyList<CharacterDef> Offer => OfferInternal;  // character-select: chosen from here

        /// <summary>The hand count others see: the sleeved card is not counted.</summary>
        public int VisibleHandCount => HandInternal.Count - (HasSleeve ? 1 : 0);

        /// <summary>Uid of the sleeved card, or -1. UID defaults to -1 (0 is a
        /// real card).</summary>
        internal int SleeveUid = -1;
        /// <summary>
        /// False once the sleeved card has left the hand, even if SleeveUid was not cleared.
        /// </summary>
        public bool HasSleeve => SleeveUid >= 0 && FindInHand(SleeveUid) != null;
        /// <summary>
        /// Rules.CanShoot refuses a shot from this player at the seat held here.
        /// </summary>
        public int BribedBy { get; internal set; } = -1;      // this player may not shoot them
        public int KilledBy { get; internal set; } = -1;
        internal readonly List<CardInstance> PendingInternal = new List<CardInstance>();

        public IReadOnlyList<CardInstance> Pending => PendingInternal;

        public bool Revived { get; internal set; }

        public bool Risen { get; internal set; }

        public bool RisePending { get; internal set; }

        internal int RiseBy = -1;
        public bool Chilled { get; internal set; }

        public int GhostUsed { get; internal set; }
        public bool SawRoles => (GhostUsed & 8) != 0;

        internal int RisenAt;

        internal bool RiseOwnCross;

        internal PlayerState(int id, string name, Role role) {
            Id = id; Name = name; Role = role;
        }

        /// <summary>
        /// False while no character is chosen. Same test as Rules.HasAbility.
        /// </summary>
        public bool Has(Ability a) => Character != null && Character.Ability == a;

        internal CardInstance FindInHand(int uid) {
            foreach (var c in HandInternal) if (c.Uid == uid) return c;
            return null;
        }
        internal CardInstance FindEquipment(int uid) {
            foreach (var c in EquipmentInternal) if (c.Uid == uid) return c;
            return null;
        }
    }
}
