/*
 * Declares what the UI may ask of the network layer: start hosting or joining either by address
 * and port or by a join code, read the activity, busy and status flags, reach the client or host
 * object, and shut down; it also lists the bot difficulty levels.
 */
using QuaviVex.Core.Net;

namespace QuaviVex.Presentation
{
    /// <summary>The room's network state as the UI sees it.</summary>
    public interface IOnlineService
    {
        bool IsActive { get; }
        bool IsHost { get; }
        string Status { get; }
        RemoteClient Client { get; }
        HostSession Host { get; }

        void StartHost(string playerName, ushort port);
        void StartClient(string playerName, string address, ushort port);
        void StartHostWithCode(string playerName);
        void StartClientWithCode(string playerName, string joinCode);
        string JoinCode { get; }
        bool IsBusy { get; }
        void Shutdown();
    }

    /// <summary>How hard the bots play.</summary>
    public enum BotDifficulty
    {
        Easy,
        Normal
    }
}
