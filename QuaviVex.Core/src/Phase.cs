namespace QuaviVex.Core;

/// <summary>Game phase.</summary>
public enum Phase
{
    /// <summary>
    /// CharacterSelection is value zero, so a default Phase starts there.
    /// </summary>
    CharacterSelection,
    Playing,
    Responding,
    GameOver
}

/// <summary>What pending response the engine is waiting for from a specific player.</summary>
public enum RequestKind
{
    None,
    Dodge,
    DiscardShot,
    StorePick,
    Discard,
    Draw,
    Brawl,
    Duel,
    Bribe,
}
