namespace QuaviVex.Core.Bots;

/// <summary>
/// Opt-in interface for bots that comment on world events regardless of whose turn it is.
/// </summary>
public interface IInterjectingBot
{
    /// <summary>
    /// Unlike Decide, this can be asked when it is not this bot's turn.
    /// </summary>
    BotCommand Interject(PlayerView view);
}
