// A plain stand-in for the Steam client (Steamworks.NET API), no real Steam: lobbies are JSON files
// in <QUAVIVEX_SHARED>/steam-lobbies, one per lobby id, holding the owner and the key/value data, so
// every copy of the game on this machine sees the same lobbies.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Steamworks
{
    public static class SteamMatchmaking
    {
        /// <summary>What one lobby file holds.</summary>
        sealed class Lobby
        {
            public ulong owner { get; set; }
            public int pid { get; set; }
            public Dictionary<string, string> data { get; set; } = new Dictionary<string, string>();
        }

        static readonly HashSet<ulong> owned = new HashSet<ulong>();

        static string Folder => Shared("steam-lobbies");

        /// <summary>A folder under QUAVIVEX_SHARED, which every copy of the game on this machine reads.</summary>
        internal static string Shared(string name)
        {
            string shared = Environment.GetEnvironmentVariable("QUAVIVEX_SHARED");
            if (string.IsNullOrEmpty(shared)) shared = Path.Combine(Path.GetTempPath(), "QuaviVex-shared");
            return Path.Combine(shared, name);
        }

        static string FileOf(ulong id) => Path.Combine(Folder, id + ".json");

        /// <summary>The lobby, or null when there is none (a lobby whose owning copy has exited is gone).</summary>
        static Lobby Read(ulong id)
        {
            try
            {
                string path = FileOf(id);
                if (id == 0 || !File.Exists(path)) return null;
                var l = JsonSerializer.Deserialize<Lobby>(File.ReadAllText(path));
                if (l != null && !Alive(l.pid)) { File.Delete(path); return null; }
                return l;
            }
            catch (Exception) { return null; }
        }

        internal static bool Alive(int pid)
        {
            try { using (var p = Process.GetProcessById(pid)) return !p.HasExited; }
            catch (Exception) { return false; }
        }

        static void Write(ulong id, Lobby l)
        {
            Directory.CreateDirectory(Folder);
            string tmp = FileOf(id) + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(l));
            File.Move(tmp, FileOf(id), true);
        }

        /// <summary>Makes a lobby owned by this user; LobbyCreated_t arrives in a later RunCallbacks.</summary>
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            return Dispatcher.Post(() =>
            {
                try
                {
                    ulong id;
                    do id = 0x0186000000000000UL | (ulong)Random.Shared.NextInt64(1, 1L << 32);
                    while (File.Exists(FileOf(id)));
                    Write(id, new Lobby { owner = SteamUser.GetSteamID().m_SteamID, pid = Environment.ProcessId });
                    lock (owned) owned.Add(id);
                    return new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id };
                }
                catch (Exception) { return new LobbyCreated_t { m_eResult = EResult.k_EResultFail }; }
            });
        }

        /// <summary>Owner only: false for anyone else or for a lobby that is gone.</summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            var l = Read(steamIDLobby.m_SteamID);
            if (l == null || l.owner != SteamUser.GetSteamID().m_SteamID || string.IsNullOrEmpty(pchKey)) return false;
            l.data[pchKey] = pchValue ?? "";
            try { Write(steamIDLobby.m_SteamID, l); return true; }
            catch (Exception) { return false; }
        }

        /// <summary>"" when the key is unset or the lobby is gone.</summary>
        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            var l = Read(steamIDLobby.m_SteamID);
            return l != null && pchKey != null && l.data.TryGetValue(pchKey, out var v) ? v ?? "" : "";
        }

        /// <summary>LobbyEnter_t arrives in a later RunCallbacks: response 1 when the lobby exists, 2 when not.</summary>
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            ulong id = steamIDLobby.m_SteamID;
            return Dispatcher.Post(() => new LobbyEnter_t
            {
                m_ulSteamIDLobby = id,
                m_EChatRoomEnterResponse = Read(id) != null ? 1u : 2u
            });
        }

        /// <summary>The owner leaving ends the lobby (members here only look in and leave); others just leave.</summary>
        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            ulong id = steamIDLobby.m_SteamID;
            var l = Read(id);
            if (l != null && l.owner == SteamUser.GetSteamID().m_SteamID)
                try { File.Delete(FileOf(id)); } catch (Exception) { }
            lock (owned) owned.Remove(id);
        }

        internal static void LeaveOwned()
        {
            ulong[] ids;
            lock (owned) ids = new List<ulong>(owned).ToArray();
            foreach (var id in ids) LeaveLobby(new CSteamID(id));
        }
    }
}
