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

/// <summary>A bot that observes game events and decides its next command.</summary>
public interface IBot
{
    void Observe(GameEvent e);
    BotCommand Decide(PlayerView view);
}
