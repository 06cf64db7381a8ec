/*
 * Lists every kind of runtime game event and the acts open to dead players; values are implicit,
 * counted from zero in declaration order.
 */
using QuaviVex.Core.Bots;
using QuaviVex.Core.Net;

namespace QuaviVex.Core;

/// <summary>Types of runtime game event.</summary>
public enum GameEventType
{
    /// <summary>
    /// GameStarted is 0 and so the default GameEventType; new kinds added at the end keep existing
    /// values.
    /// </summary>
    GameStarted,
    CharactersOffered,
    CharacterChosen,
    TurnStarted,
    CardDrawn,
    CardPlayed,
    CardEquipped,
    CardDiscarded,
    CardStolen,
    CardFlipped,
    DynamitePassed,
    JailSkipped,
    ResponseRequested,
    Responded,
    Damaged,
    Healed,
    BeerSaved,
    StoreRevealed,
    StorePicked,
    PlayerEliminated,
    TurnEnded,
    GameOver,
    Fired,
    AmmoChanged,
    CoverHit,
    Sleeved,
    Accused,
    HighNoon,
    DrawResult,
    CutLoose,
    Peeked,
    BibleSaved,
    MissedInDark,
    BlackoutEnded,
    BountyCollected,
    NuggetsChanged,
    MarketRestocked,
    MarketBought,
    MarketDelivered,
    Revived,
    GhostActed,
    DuelRound,
    TrapSprung,
    RiseAwaited,
}

/// <summary>What the dead may do.</summary>
public enum GhostAct
{
    /// <summary>
    /// ColdBreath, at 0, is the default GhostAct.
    /// </summary>
    ColdBreath,
    Revenge,
    Whisper,
    SeeRoles,
}
