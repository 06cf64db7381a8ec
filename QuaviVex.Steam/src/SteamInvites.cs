/*
 * Bridges a running duel to Steam so friends can invite and join through Steam's own UI. A load
 * hook creates a persistent object unless -dcNoSteam is passed. Awake initializes Steam, disables
 * the component on failure, and registers the result handlers and join callbacks. Update pumps
 * Steam callbacks, finds the GameController, and keeps one friends-only lobby matched to the
 * host's join code; OnLobbyCreated writes the code and version into that lobby. On the joining
 * side, a lobby id from launch arguments, an invite or rich presence is entered only to read the
 * code, left at once, and passed to the controller.
 */
using System;
using System.Collections;
using Steamworks;
using QuaviVex.Presentation;
using UnityEngine;

namespace QuaviVex.Steam
{
    /// <summary>
    /// The Steam layer: friends invite friends without a single line of UI from us.
    /// While a duel waits, the real Steam lobby holds the duel's join code; Steam
    /// solves the rest by itself: the "Invite/Join via Steam" panel and the Friends
    /// list "Join game" (the invited player launches the game with
    /// +connect_lobby &lt;id&gt; and we join with the code + their name).
    /// </summary>
    public sealed class SteamInvites : MonoBehaviour, IFriendInvites
    {
        /// <summary>
        /// Lobby data keys: the host writes them in OnLobbyCreated and the joiner reads them in
        /// OnLobbyEntered, so both sides depend on the same strings.
        /// </summary>
        const string CodeKey = "bb_code";
        const string VersionKey = "bb_version";

        /// <summary>
        /// True only after SteamAPI.InitEx returned OK; it gates CanInvite and the shutdown in
        /// OnApplicationQuit.
        /// </summary>
        bool ready;
        GameController controller;
        /// <summary>
        /// Nil whenever no lobby is held; CloseLobby and the guards in JoinLobby and CanInvite rely
        /// on that.
        /// </summary>
        CSteamID lobby = CSteamID.Nil;
        /// <summary>
        /// Set when creation is requested, before the lobby exists, so Update does not ask for a
        /// second lobby for the same code.
        /// </summary>
        string lobbyCode;
        /// <summary>
        /// Lobby id from +connect_lobby, held until Update finds a GameController; 0 means nothing
        /// pending.
        /// </summary>
        ulong pendingJoin;
        /// <summary>
        /// True between CreateLobby and OnLobbyCreated, blocking another request even if the code
        /// changes meanwhile; the stale lobby is then dropped in OnLobbyCreated.
        /// </summary>
        bool creating;
        CallResult<LobbyCreated_t> lobbyCreated;
        CallResult<LobbyEnter_t> lobbyEntered;
        /// <summary>
        /// Fire during RunCallbacks when the player accepts an invite or picks Join game while the
        /// game is already running.
        /// </summary>
        Callback<GameLobbyJoinRequested_t> joinRequested;
        Callback<GameRichPresenceJoinRequested_t> presenceJoinRequested;

        // From AfterSceneLoad. A machine without Steam (or the -dcNoSteam switch)
        // simply enables nothing: code-only invites keep working.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Only an exact argument match counts.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-dcNoSteam") >= 0)
                return;
            var go = new GameObject("SteamInvites");
            DontDestroyOnLoad(go);
            go.AddComponent<SteamInvites>();
        }

        void Awake()
        {
            try
            {
                var r = SteamAPI.InitEx(out string msg);
                ready = r == ESteamAPIInitResult.k_ESteamAPIInitResult_OK;
                Debug.Log(ready
                    ? "[QuaviVex] Steam ready (" + SteamFriends.GetPersonaName() + "): friends can join with one click."
                    : $"[QuaviVex] Steam not available ({r}: {msg}) – join codes only.");
            }
#pragma warning disable CA1031
            catch (Exception e)
            {
                ready = false;
                Debug.Log("[QuaviVex] Steam not available (" + e.GetType().Name + ") – join codes only.");
            }
#pragma warning restore CA1031
            // A disabled component gets no Update, so RunCallbacks never runs and
            // FriendInvites.Current is not set here.
            if (!ready) { enabled = false; return; }

            // Earned achievements and progress stats are mirrored to Steam from here on; the ones
            // already on file are pushed once.
            PlayerProfile.Sink = new SteamAchievementSink();
            // The sink is assigned first so that SyncSink pushes the already earned entries to
            // Steam.
            PlayerProfile.Current.SyncSink();

            lobbyCreated = CallResult<LobbyCreated_t>.Create(OnLobbyCreated);
            lobbyEntered = CallResult<LobbyEnter_t>.Create(OnLobbyEntered);
            joinRequested = Callback<GameLobbyJoinRequested_t>.Create(r => JoinLobby(r.m_steamIDLobby.m_SteamID));
            presenceJoinRequested = Callback<GameRichPresenceJoinRequested_t>.Create(r =>
            {
                if (TryParseLobby(r.m_rgchConnect, out var id)) JoinLobby(id);
            });

            // Launch-time invite: "<game>.exe +connect_lobby <lobby id>".
            var args = Environment.GetCommandLineArgs();
            int k = Array.IndexOf(args, "+connect_lobby");
            // With args "+connect_lobby" "123", pendingJoin becomes 123; a missing or non-numeric
            // value leaves it at 0.
            if (k >= 0 && k + 1 < args.Length && ulong.TryParse(args[k + 1], out var launch))
                pendingJoin = launch;

            FriendInvites.Current = this;
        }

        static bool TryParseLobby(string connect, out ulong id)
        {
            id = 0;
            if (string.IsNullOrEmpty(connect)) return false;
            // "+connect_lobby 123" splits into two parts and yields 123, matching the string
            // OnLobbyCreated puts in rich presence.
            var parts = connect.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int k = Array.IndexOf(parts, "+connect_lobby");
            return k >= 0 && k + 1 < parts.Length && ulong.TryParse(parts[k + 1], out id);
        }

        void Update()
        {
            // Call results and callbacks are delivered only inside RunCallbacks, so every handler
            // above runs here on the main thread.
            SteamAPI.RunCallbacks();
            if (controller == null) controller = FindAnyObjectByType<GameController>();
            if (controller == null) return;

            // Deferred until a controller exists because JoinByCode uses it.
            if (pendingJoin != 0)
            {
                ulong lobbyId = pendingJoin;
                pendingJoin = 0;
                JoinLobby(lobbyId);
            }

            // A host's code appears/disappears with the duel; reflect it in the lobby.
            var online = controller.Online;
            string code = online != null && online.IsHost ? online.JoinCode : null;
            // Example: the host's code changes to "ABC" with no request in flight, so the old
            // lobby is closed and a new one requested; when hosting ends the code is null and the
            // lobby closes.
            if (code != null && code != lobbyCode && !creating)
            {
                CloseLobby();
                creating = true;
                lobbyCode = code;
                lobbyCreated.Set(SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 8));
            }
            else if (code == null && lobby != CSteamID.Nil)
            {
                CloseLobby();
                lobbyCode = null;
            }
        }

        void OnLobbyCreated(LobbyCreated_t r, bool ioFailure)
        {
            // Cleared first so a failure still lets Update request a lobby again.
            creating = false;
            if (ioFailure || r.m_eResult != EResult.k_EResultOK)
            {
                Debug.Log("[QuaviVex] Steam lobby not created (" + (ioFailure ? "IO failure" : r.m_eResult.ToString()) + ") – the code still works.");
                lobbyCode = null;
                return;
            }
            lobby = new CSteamID(r.m_ulSteamIDLobby);

            // By now the duel may already be cancelled, or a new one started.
            var online = controller != null ? controller.Online : null;
            string code = online != null && online.IsHost ? online.JoinCode : null;
            // The lobby was made for lobbyCode; if the duel ended or its code changed meanwhile,
            // it is discarded and Update requests a new one.
            if (code == null || code != lobbyCode)
            {
                CloseLobby();
                lobbyCode = null;
                return;
            }
            SteamMatchmaking.SetLobbyData(lobby, CodeKey, code);
            SteamMatchmaking.SetLobbyData(lobby, VersionKey, Application.version);
            // This connect string is what a friend's GameRichPresenceJoinRequested delivers and
            // TryParseLobby parses.
            SteamFriends.SetRichPresence("connect", "+connect_lobby " + lobby.m_SteamID);
            SteamFriends.SetRichPresence("status", "Hosting Barrels & Bullets");
            Debug.Log($"[QuaviVex] Steam lobby {lobby.m_SteamID} ready: friends can join from their friends list.");
        }

        void CloseLobby()
        {
            if (lobby != CSteamID.Nil) SteamMatchmaking.LeaveLobby(lobby);
            lobby = CSteamID.Nil;
            // Clearing rich presence removes the connect string, so the friends list stops
            // offering Join game.
            SteamFriends.ClearRichPresence();
        }

        void JoinLobby(ulong id)
        {
            // Ignores 0 and the lobby this client is hosting itself.
            if (id == 0 || (lobby != CSteamID.Nil && lobby.m_SteamID == id)) return;
            Debug.Log("[QuaviVex] Joining a friend's game through Steam…");
            lobbyEntered.Set(SteamMatchmaking.JoinLobby(new CSteamID(id)));
        }

        void OnLobbyEntered(LobbyEnter_t r, bool ioFailure)
        {
            var id = new CSteamID(r.m_ulSteamIDLobby);
            // A failed enter leaves code empty, so the method stops below.
            bool ok = !ioFailure && r.m_EChatRoomEnterResponse == 1; // k_EChatRoomEnterResponseSuccess
            string code = ok ? SteamMatchmaking.GetLobbyData(id, CodeKey) : null;
            string version = ok ? SteamMatchmaking.GetLobbyData(id, VersionKey) : null;
            // Left even on success: the joiner only needs the lobby data, not membership.
            if (id.IsValid()) SteamMatchmaking.LeaveLobby(id); // membership is over
            if (string.IsNullOrEmpty(code))
            {
                Debug.Log("[QuaviVex] The friend's Steam lobby has no game code (the game is gone?).");
                return;
            }
            // A version mismatch only warns; an empty version is not checked.
            if (!string.IsNullOrEmpty(version) && version != Application.version)
                Debug.Log("[QuaviVex] The host runs v" + version + ", this is v" + Application.version + " – the join may be refused.");
            StartCoroutine(JoinByCode(code));
        }

        IEnumerator JoinByCode(string code)
        {
            // Outside the menu it returns there first and waits one unscaled second before
            // joining.
            if (controller.CurrentMode != GameController.Mode.Menu)
            {
                controller.ShowMenu();
                yield return new WaitForSecondsRealtime(1f);
            }
            string name = PlayerPrefs.GetString("dc.playerName", "Player");
            Debug.Log("[QuaviVex] Joining code " + code + " from Steam as " + name);
            controller.JoinWithCode(name, code);
        }

        /// <summary>
        /// True only while a created lobby is held, so OpenInviteDialog does nothing otherwise.
        /// </summary>
        public bool CanInvite => ready && lobby != CSteamID.Nil;

        public void OpenInviteDialog()
        {
            if (CanInvite) SteamFriends.ActivateGameOverlayInviteDialog(lobby);
        }

        void OnApplicationQuit()
        {
            // A failed init has nothing to close or shut down.
            if (!ready) return;
            CloseLobby();
            // Only the sink installed in Awake is removed, leaving any other sink in place.
            if (PlayerProfile.Sink is SteamAchievementSink) PlayerProfile.Sink = null;
            // Shutdown comes after leaving the lobby and clearing rich presence, which still need
            // the API.
            SteamAPI.Shutdown();
            ready = false;
        }
    }
}
