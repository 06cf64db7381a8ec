// A plain stand-in for the Steam client (Steamworks.NET API), no real Steam: this user's id and
// name, rich presence and an invite dialog that only log (there is no overlay).
using System;

namespace Steamworks
{
    public static class SteamUser
    {
        // One id per running copy (an individual account id, random low 32 bits), so two copies
        // on one machine are two users even when they share a data folder: the lobby owner check
        // and "the owner leaving ends the lobby" tell them apart.
        static readonly CSteamID self = new CSteamID(0x0110000100000000UL | (ulong)Random.Shared.NextInt64(1, 1L << 32));

        public static CSteamID GetSteamID() => self;
    }

    public static class SteamFriends
    {
        public static string GetPersonaName() => Environment.UserName;

        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            if (string.IsNullOrEmpty(pchKey)) return false;
            Console.WriteLine($"[Steam stand-in] Rich presence {pchKey}: {pchValue}");
            return true;
        }

        public static void ClearRichPresence() => Console.WriteLine("[Steam stand-in] Rich presence cleared");

        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            Console.WriteLine($"[Steam stand-in] No overlay to open: invite dialog for lobby {steamIDLobby.m_SteamID} "
                + $"(a friend joins with +connect_lobby {steamIDLobby.m_SteamID}).");
        }
    }
}
