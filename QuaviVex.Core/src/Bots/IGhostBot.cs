namespace QuaviVex.Core.Bots;

/// <summary>
/// Optional bot surface for the dead.
/// </summary>
public interface IGhostBot
{
    /// <summary>
    /// This interface does not extend IBot, so a bot can implement IBot without supporting the
    /// dead.
    /// </summary>
    BotCommand Haunt(PlayerView view);
}
