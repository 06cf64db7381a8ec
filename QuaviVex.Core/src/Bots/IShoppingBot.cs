namespace QuaviVex.Core.Bots;

/// <summary>
/// Opt-in interface for bots that shop at the market.
/// </summary>
public interface IShoppingBot
{
    /// <summary>
    /// This interface does not extend IBot, so callers must test for it separately.
    /// </summary>
    BotCommand Shop(PlayerView view);
}
