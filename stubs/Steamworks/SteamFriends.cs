// A plain stand-in for the Steam client (Steamworks.NET API), no real Steam: this user's id and name,
// and the friends list: the other running copies that share QUAVIVEX_SHARED. Each copy's rich presence
// is a file in <QUAVIVEX_SHARED>/steam-friends (a copy that has exited drops out), and an invite is a
// file in the invited copy's folder there. There is no overlay: the person at the screen accepts an
// invite or clicks "Join game" with ScreenInput's "steam accept" and "steam join".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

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
        /// <summary>What one copy's file holds.</summary>
        sealed class Friend
        {
            public int pid { get; set; }
            public Dictionary<string, string> presence { get; set; } = new Dictionary<string, string>();
        }

        static readonly Friend me = new Friend { pid = Environment.ProcessId };

        static string Folder => SteamMatchmaking.Shared("steam-friends");
        static string FileOf(ulong id) => Path.Combine(Folder, id + ".json");
        static string InvitesOf(ulong id) => Path.Combine(Folder, id + ".invites");
        static ulong Self => SteamUser.GetSteamID().m_SteamID;

        public static string GetPersonaName() => Environment.UserName;

        public static bool SetRichPresence(string pchKey, string pchValue)
        {
            if (string.IsNullOrEmpty(pchKey)) return false;
            lock (me) me.presence[pchKey] = pchValue ?? "";
            Publish();
            Console.WriteLine($"[Steam stand-in] Rich presence {pchKey}: {pchValue}");
            return true;
        }

        public static void ClearRichPresence()
        {
            lock (me) me.presence.Clear();
            Publish();
            Console.WriteLine("[Steam stand-in] Rich presence cleared");
        }

        /// <summary>Sends an invite to this lobby to every other running copy.</summary>
        public static void ActivateGameOverlayInviteDialog(CSteamID steamIDLobby)
        {
            int sent = 0;
            foreach (var (id, _) in Others())
            {
                try
                {
                    Directory.CreateDirectory(InvitesOf(id));
                    File.WriteAllText(Path.Combine(InvitesOf(id), DateTime.UtcNow.Ticks + "-" + Self + ".txt"), steamIDLobby.m_SteamID.ToString());
                    sent++;
                }
                catch (Exception) { }
            }
            Console.WriteLine($"[Steam stand-in] Overlay invite dialog for lobby {steamIDLobby.m_SteamID}: invite sent to {sent} other running cop{(sent == 1 ? "y" : "ies")}.");
        }

        /// <summary>Stand-in only ("steam accept"): accepts the newest invite this copy received; false when there is none.</summary>
        public static bool StandInAcceptInvite()
        {
            if (!SteamAPI.Initialized || !Directory.Exists(InvitesOf(Self))) return false;
            string newest = Directory.GetFiles(InvitesOf(Self)).OrderBy(f => f, StringComparer.Ordinal).LastOrDefault();
            if (newest == null || !ulong.TryParse(File.ReadAllText(newest), out ulong lobby)) return false;
            File.Delete(newest);
            Dispatcher.Raise(new GameLobbyJoinRequested_t { m_steamIDLobby = new CSteamID(lobby) });
            return true;
        }

        /// <summary>Stand-in only ("steam join"): "Join game" on a friend whose rich presence has "connect"; false when none has.</summary>
        public static bool StandInJoinFriend()
        {
            if (!SteamAPI.Initialized) return false;
            string connect = Others().Select(f => f.Friend.presence.GetValueOrDefault("connect")).FirstOrDefault(c => !string.IsNullOrEmpty(c));
            if (connect == null) return false;
            Dispatcher.Raise(new GameRichPresenceJoinRequested_t { m_rgchConnect = connect });
            return true;
        }

        /// <summary>Joins the friends list with no rich presence.</summary>
        internal static void SignIn()
        {
            lock (me) me.presence.Clear();
            Publish();
        }

        internal static void SignOut()
        {
            try { File.Delete(FileOf(Self)); } catch (Exception) { }
        }

        static void Publish()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                string tmp = FileOf(Self) + ".tmp";
                lock (me) File.WriteAllText(tmp, JsonSerializer.Serialize(me));
                File.Move(tmp, FileOf(Self), true);
            }
            catch (Exception) { }
        }

        /// <summary>The other running copies; the files of those that have exited are removed.</summary>
        static IEnumerable<(ulong Id, Friend Friend)> Others()
        {
            var found = new List<(ulong, Friend)>();
            foreach (string path in Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.json") : Array.Empty<string>())
            {
                try
                {
                    if (!ulong.TryParse(Path.GetFileNameWithoutExtension(path), out ulong id) || id == Self) continue;
                    var f = JsonSerializer.Deserialize<Friend>(File.ReadAllText(path));
                    if (f != null && SteamMatchmaking.Alive(f.pid)) found.Add((id, f));
                    else File.Delete(path);
                }
                catch (Exception) { }
            }
            return found;
        }
    }
}
