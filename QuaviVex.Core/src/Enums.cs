/*
 * Declares the plain enumerations for roles, suits, card colours, card effects and passive
 * abilities; none assign explicit values, so each member's number comes from its position.
 */
namespace QuaviVex.Core;

/// <summary>Game roles.</summary>
public enum Role
{
    /// <summary>
    /// Marshal is value 0, so an unset Role reads as Marshal.
    /// </summary>
    Marshal,
    Ranger,
    Bandit,
    Drifter,
    Gunslinger,
    Red,
    Blue
}

/// <summary>Playing-card suits.</summary>
public enum Suit
{
    Hearts,
    Diamonds,
    Clubs,
    Spades
}

/// <summary>Card colours.</summary>
public enum CardColor
{
    Brown,
    Blue,
    Weapon
}

/// <summary>Card effect types.</summary>
public enum CardEffect
{
    Shot,
    Dodge,
    Beer,
    Saloon,
    Stagecoach,
    Express,
    Volley,
    Stampede,
    Duel,
    Pickpocket,
    Knockout,
    GeneralStore,
    Dynamite,
    Jail,
    Barrel,
    Horse,
    Scope,
    Weapon,
    Lucky,
    Wanted,
    Knife,
    Mirror,
    SnakeOil,
    Bible,
    Holdout,
    Bribe,
    Blackout,
    GoldPan,
    Cross,
    StickyFingers,
    Rattlesnake,
    Bandolier,
    HiredGun,
    Blast,
    Coffee,
    BearTrap,
    MarkedCards
}

/// <summary>Passive character abilities.</summary>
public enum Ability
{
    /// <summary>
    /// None is 0, so default(Ability) means no ability; adding members anywhere but the end
    /// renumbers those after it.
    /// </summary>
    None,
    Gunsmith,
    Bartender,
    Doctor,
    Undertaker,
    SlickSleeve,
    FreeShot,
    LuckyStar,
    SteadyAim,
    ImmuneToMass,
    Giant,
    Detective,
    DrawOnMiss,
    IgnoresBarrel,
    PackMule,
    Untouchable,
}
