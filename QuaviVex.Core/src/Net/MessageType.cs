/*
 * Byte wire tags: client-to-server kinds use 1–4 and server-to-client kinds 10–19; no member is 0,
 * so a default value matches none.
 */
namespace QuaviVex.Core.Net;

/// <summary>Wire message types.</summary>
public enum MessageType : byte
{
    // client -> server
    Hello = 1,
    Command = 2,
    EmoteRequest = 3,
    Profile = 4,
    // server -> client
    Welcome = 10,
    Lobby = 11,
    Snapshot = 12,
    Rejected = 13,
    Refused = 14,
    Emote = 15,
    Notice = 16,
    Clock = 17,
    Profiles = 18,
    Voice = 19,
}
