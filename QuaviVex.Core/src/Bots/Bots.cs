namespace QuaviVex.Core.Bots;

/// <summary>Bot output command type.</summary>
public enum BotCommandType
{
    /// <summary>
    /// None is value zero, the default of an unset BotCommandType.
    /// </summary>
    None,
    ChooseCharacter,
    PlayCard,
    Respond,
    EndTurn
}

/// <summary>The Game codes a bot passes as a card uid, target or answer.</summary>
public enum BotCode
{
    /// <summary>No card: a pass.</summary>
    None = -1,
    /// <summary>Turn the offer down (no card).</summary>
    Decline = -1,
    Buy = Game.MarketUid,
    Recall = Game.AccuseUid,
    Lie = Game.CutLooseUid,
    Sleeve = Game.SleeveTarget,
    Haunt = Game.GhostUid,
    PickHead = Game.AcceptBribe
}

/// <summary>A bot that observes game events and decides its next command.</summary>
public interface IBot
{
    void Observe(GameEvent e);
    BotCommand Decide(PlayerView view);
}
