/*
 * Holds a match's tunable numbers and switches as public mutable fields with default values, plus
 * two mode constants that no instance can change. The only computed member is DuelDamageMsNow,
 * which picks the duel damage rate according to the FreeForAll flag.
 */
namespace QuaviVex.Core
{
    public sealed class GameConfig
    {
        public bool FreeForAll;
        /// <summary>
        /// This is a compile-time constant, so unlike MinPlayers it cannot be tuned per config
        /// instance.
        /// </summary>
        public const int FreeForAllMinPlayers = 3;
        // A two-team table of six.
        public bool TeamDuel;
        /// <summary>
        /// This is also a constant, so a different table size cannot be set through a config
        /// instance.
        /// </summary>
        public const int TeamDuelPlayers = 6;

        /// <summary>
        /// This is a plain instance field with a default of 4, so each config can override it.
        /// </summary>
        public int MinPlayers = 4;
        public int FfaTakedownItems = 1; public int FfaTakedownAmmo = 1; public int FfaBountyItems = 1;
        public int TeamTakedownItems = 2; public int TeamTakedownAmmo = 1;

        public bool BlackMarket = true;
        public int MarketOffers = 3;
        public int StartNuggets = 1;
        public int HitNuggets = 1;
        public int TakedownNuggets = 2;
        public int GoldPanNuggets = 2;
        public int MaxPlayers = 7;
        public int CharacterOffer = 3;
        public int MarshalBonusLife = 1;
        public int MarshalBigTableLife = 2;
        public int OutlawFullTableLife = 2;
        public int SixTableMarshalLife = 2;
        public int DrawPerTurn = 2;
        public int ShotsPerTurn = 1;
        public int BanditBounty = 2;
        public int BountyAmmo = 2;
        public int DynamiteDamage = 2;
        public int StartHand = 4;
        public int StartDucks = 1;
        public int MarshalBonusDucks = 1;
        public int HushMoneyGold = 2;
        public int HiredGunGold = 2;
        public int SnakeSafeChambers = 3;
        public int BandolierLoad = 1;
        public int MaxHand = 5;
        public int StartAmmo = 2;
        public int MarshalBonusAmmo = 2;
        public int MaxAmmo = 6;
        public int BulletsLoad = 2;
        public int FanCost = 3;
        public int CoverHits = 2;
        public bool AutoBeerOnDeath = true;
        public bool BrokenBottle = true;
        public bool HighNoonFinale = true;
        public bool GhostsSeeRoles = true;
        public int DuelRounds = 3;
        public int DuelDamageMs = 10;
        /// <summary>
        /// DuelDamageMsNow returns this value instead of DuelDamageMs when FreeForAll is true. Both
        /// default to 10, so switching modes changes nothing until one of them is edited.
        /// </summary>
        public int DuelDamageMsFreeForAll = 10;
        // The duel damage rate for the current mode.
        public int DuelDamageMsNow { get { return FreeForAll ? DuelDamageMsFreeForAll : DuelDamageMs; } }
        public int DuelChamberMs = 5;
        public int DuelEdgeCapMs = 120;
        public int CutLooseCost = 1;
        public int FakeFiddlePercent = 10;
        public int TempoLevel = 1;
        public int MaxTurns = 400;
    }
}
