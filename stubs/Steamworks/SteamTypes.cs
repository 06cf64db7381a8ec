// A plain stand-in for the Steam client (Steamworks.NET API), no real Steam: the ids, enums and
// callback structs that the Steam layer reads.
using System;

namespace Steamworks
{
    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2,
    }

    public enum ELobbyType
    {
        k_ELobbyTypeFriendsOnly = 1,
    }

    /// <summary>A 64-bit Steam id (user or lobby); zero is Nil.</summary>
    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();

        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID) { m_SteamID = ulSteamID; }

        public bool IsValid() => m_SteamID != 0;

        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID o && Equals(o);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    }

    /// <summary>Result of SteamMatchmaking.CreateLobby.</summary>
    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    /// <summary>Result of SteamMatchmaking.JoinLobby: response 1 = success, 2 = the lobby doesn't exist.</summary>
    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_EChatRoomEnterResponse;
    }

    /// <summary>Callback: the user chose "Join game" on a friend's lobby.</summary>
    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
    }

    /// <summary>Callback: the user joined a friend through rich presence; carries the "connect" value.</summary>
    public struct GameRichPresenceJoinRequested_t
    {
        public string m_rgchConnect;
    }
}
