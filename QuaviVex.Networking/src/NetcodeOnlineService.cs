using System;
using QuaviVex.Core;
using QuaviVex.Core.Net;
using QuaviVex.Presentation;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Relay;
using Unity.Services.Relay.Models;

namespace QuaviVex.Networking
{
    /// <summary>
    /// The real online service: Unity Netcode carries the packets, the shared core makes
    /// the rules. The host keeps a local connection of its own (ClientId 0) so it plays
    /// through exactly the same messages as everyone else. Messages cross the wire inside
    /// Netcode's named-message system, which delivers reliably and in order. It works over
    /// a direct connection to an address, or over Unity's Relay service with a join code —
    /// so friends don't need port forwarding or to see each other's addresses.
    /// </summary>
    [RequireComponent(typeof(NetworkManager), typeof(UnityTransport))]
    public class NetcodeOnlineService : MonoBehaviour, IOnlineService
    {
        private const string ToHost = "dc.toHost";
        private const string ToClient = "dc.toClient";
        private const string TokenKey = "dc.reconnectToken";

        private NetworkManager manager;
        private UnityTransport transport;

        // Every attempt to connect gets a number; a reply that comes back after its
        // attempt was abandoned is simply ignored (this is what makes Cancel work and
        // keeps retries from colliding).
        private int attempt;

        public bool IsActive => manager != null && manager.IsListening;
        public bool IsHost => Host != null;
        public RemoteClient Client { get; private set; }
        public HostSession Host { get; private set; }

        private void Awake()
        {
            manager = GetComponent<NetworkManager>();
            transport = GetComponent<UnityTransport>();
            manager.NetworkConfig.NetworkTransport = transport;
            manager.NetworkConfig.ConnectionApproval = false;
        }

        /// <summary>The code other players type to join an internet game (null on the LAN).</summary>
        public string JoinCode { get; private set; }
        public bool IsBusy { get; private set; }

        public void StartHost(string playerName, ushort port)
        {
            Shutdown();
            transport.SetConnectionData("0.0.0.0", port);
            PrepareHost(playerName);
            if (LaunchHost())
                Status = $"Hosting on port {port}. Others connect to this computer's IP.";
            else
                Fail($"Couldn't host on port {port} (is it free?).");
        }

        public void StartClient(string playerName, string address, ushort port)
        {
            Shutdown();
            transport.SetConnectionData(address, port);
            // The client exists before launch so that connection callbacks and replies have
            // somewhere to go.
            Client = new RemoteClient(SendToHost, playerName, ReconnectToken());
            if (LaunchClient())
                Status = $"Connecting to {address}:{port}…";
            else
                Fail($"Couldn't start connecting to {address}:{port}.");
        }

        // ---- internet play through Unity Relay ----------------------------------------

        /// <summary>Host an internet game: Relay hands back a join code to send to friends.</summary>
        public async void StartHostWithCode(string playerName)
        {
            Shutdown();
            // Read after Shutdown has bumped the counter, so this call owns the current number.
            // Any later Shutdown or Start makes it stale, and the checks below then drop this
            // attempt's results.
            int myAttempt = attempt;
            PrepareHost(playerName);
            IsBusy = true;
            Status = "Setting up the game via Unity Relay…";
            try
            {
                await RelaySignIn.EnsureAsync();
                // The host takes one of the seats itself; the rest are for people.
                var allocation = await RelayService.Instance.CreateAllocationAsync(Host.MaxPlayers - 1);
                string code = await RelayService.Instance.GetJoinCodeAsync(allocation.AllocationId);
                // Awaits above can finish after the player cancelled or started something else.
                // Touching the transport or status then would override the newer attempt.
                if (myAttempt != attempt) return; // cancelled while we were waiting
                transport.SetRelayServerData(allocation.ToRelayServerData("dtls"));
                if (!LaunchHost())
                { Fail("Couldn't start the game via Relay."); return; }
                JoinCode = code;
                Status = "Send the code to your friends: they enter it in the menu and click “Join”.";
                Debug.Log($"[QuaviVex] Relay host ready, join code {code}");
            }
            catch (Exception e)
            {
                // A stale attempt's error must not show, and the finally below leaves IsBusy to
                // whichever attempt is current.
                if (myAttempt != attempt) return;
                Debug.LogWarning("[QuaviVex] Relay host failed: " + e);
                Fail(RelaySignIn.Explain(e));
            }
            finally { if (myAttempt == attempt) IsBusy = false; }
        }

        /// <summary>Join an internet game with the host's join code.</summary>
        public async void StartClientWithCode(string playerName, string joinCode)
        {
            Shutdown();
            int myAttempt = attempt;
            Client = new RemoteClient(SendToHost, playerName, ReconnectToken());
            // Null becomes empty, and spacing and case are normalised, so " ab12cd " and "AB12CD"
            // look up the same game.
            joinCode = (joinCode ?? "").Trim().ToUpperInvariant();
            IsBusy = true;
            Status = "Looking for the game with code " + joinCode + "…";
            try
            {
                await RelaySignIn.EnsureAsync();
                var allocation = await RelayService.Instance.JoinAllocationAsync(joinCode);
                if (myAttempt != attempt) return;
                transport.SetRelayServerData(allocation.ToRelayServerData("dtls"));
                if (!LaunchClient()) { Fail("Couldn't connect via Relay."); return; }
                JoinCode = joinCode;
                Status = "Joining the game…";
                Debug.Log($"[QuaviVex] Relay join {joinCode}");
            }
            catch (Exception e)
            {
                if (myAttempt != attempt) return;
                Debug.LogWarning("[QuaviVex] Relay join failed: " + e);
                Fail(RelaySignIn.Explain(e, joining: true));
            }
            finally { if (myAttempt == attempt) IsBusy = false; }
        }

        // ---- start plumbing -----------------------------------------------------------

        private void PrepareHost(string playerName)
        {
            Host = new HostSession(SendToClient);
            // The host plays through the same messages as everyone else: a local
            // connection that talks straight to its HostSession.
            Client = new RemoteClient(data => Host.OnMessage(manager.LocalClientId, data),
                                      playerName, ReconnectToken());
        }

        private bool LaunchHost()
        {
            // Subscribe before starting so no connection event raised during startup is missed.
            manager.OnClientConnectedCallback += OnClientConnected;
            manager.OnClientDisconnectCallback += OnClientDisconnected;
            if (!manager.StartHost()) return false;
            // Registered only once StartHost has succeeded. On failure the caller runs Fail, which
            // unsubscribes the callbacks again.
            manager.CustomMessagingManager.RegisterNamedMessageHandler(ToHost, OnMessageToHost);
            // The host's own client never waits for a connected callback, because
            // OnClientConnected skips the local id on the host. It greets straight away here.
            Client.SayHello();
            return true;
        }

        private bool LaunchClient()
        {
            manager.OnClientConnectedCallback += OnClientConnected;
            manager.OnClientDisconnectCallback += OnClientDisconnected;
            if (!manager.StartClient()) return false;
            manager.CustomMessagingManager.RegisterNamedMessageHandler(ToClient, OnMessageToClient);
            return true;
        }

        private void Fail(string message)
        {
            // Fail does not bump the attempt counter, so the running attempt's finally still
            // clears IsBusy.
            if (manager != null && manager.IsListening) manager.Shutdown();
            var client = Client;
            Cleanup();      // clears Client
            // Cleanup has already removed the callbacks and handlers. The old client is put back
            // only so it can show the host-lost state.
            Client = client; // keep it only for showing the message
            Client?.MarkHostLost();
            Status = message;
        }

        /// <summary>Stop everything and forget the game (back to the main menu).</summary>
        public void Shutdown()
        {
            // Each Shutdown invalidates every pending async start, which is how cancelling works.
            attempt++; // abandon any connection that's still getting underway
            IsBusy = false;
            JoinCode = null;
            // The manager is stopped while the callbacks are still attached. Cleanup then detaches
            // them.
            if (manager != null && manager.IsListening) manager.Shutdown();
            Cleanup();
            Status = "Disconnected";
        }

        private void Cleanup()
        {
            if (manager != null)
            {
                manager.OnClientConnectedCallback -= OnClientConnected;
                manager.OnClientDisconnectCallback -= OnClientDisconnected;
                // Both names are removed whatever role was played, so one Cleanup suits host and
                // client alike.
                manager.CustomMessagingManager?.UnregisterNamedMessageHandler(ToHost);
                manager.CustomMessagingManager?.UnregisterNamedMessageHandler(ToClient);
            }
            Host = null;
            Client = null;
        }

        private void OnDestroy() => Shutdown();

        // ---- identity ------------------------------------------------------------------

        /// <summary>Stable across restarts, so reconnecting takes your seat back.</summary>
        private static string ReconnectToken()
        {
            string[] args = Environment.GetCommandLineArgs();
            // "-dcToken abc" on the command line overrides the saved token, letting several copies
            // on one machine hold separate seats.
            int flag = Array.IndexOf(args, "-dcToken");
            if (flag >= 0 && flag + 1 < args.Length) return args[flag + 1];

            string token = PlayerPrefs.GetString(TokenKey, "");
            if (string.IsNullOrEmpty(token))
            {
                // "N" format gives 32 hex digits with no hyphens. The token is saved so it
                // survives restarts.
                token = Guid.NewGuid().ToString("N");
                PlayerPrefs.SetString(TokenKey, token);
            }
            return token;
        }

        // ---- connection events ----------------------------------------------------------

        private void OnClientConnected(ulong clientId)
        {
            // On the host, a connection other than its own (ClientId 0) is a player.
            if (Host != null)
            {
                if (clientId != manager.LocalClientId) Host.OnConnected(clientId);
            }
            else if (clientId == manager.LocalClientId)
            {
                Status = "Connected, waiting for the host…";
                // A remote client can only greet once its own connection is up. Greeting earlier
                // would go nowhere.
                Client.SayHello();
            }
        }

        private void OnClientDisconnected(ulong clientId)
        {
            if (Host != null)
            {
                // The host's own local disconnection at shutdown has no real effect.
                if (clientId != manager.LocalClientId) Host.OnDisconnected(clientId);
            }
            else if (clientId == manager.LocalClientId || clientId == NetworkManager.ServerClientId)
            {
                Status = "The connection to the host was lost.";
                Client?.MarkHostLost();
            }
        }

        /// <summary>
        /// Only the host has a session to advance each frame.
        /// </summary>
        private void Update() => Host?.Tick(Time.deltaTime);

        // ---- messages -------------------------------------------------------------------

        /// <summary>Host → one player (possibly itself).</summary>
        private void SendToClient(ulong clientId, byte[] data)
        {
            // The host's own seat is delivered by a direct call, never over the network.
            if (clientId == manager.LocalClientId)
                Client?.OnMessage(data);
            else
                Send(ToClient, clientId, data);
        }

        /// <summary>Player → host (possibly itself).</summary>
        private void SendToHost(byte[] data) => Send(ToHost, NetworkManager.ServerClientId, data);

        private void Send(string name, ulong target, byte[] data)
        {
            // Sends after shutdown, or before start, are dropped silently rather than reaching a
            // stopped manager.
            if (!manager.IsListening) return;
            // Capacity covers the 4-byte int length prefix plus the payload, so a 100-byte message
            // needs 104.
            using var writer = new FastBufferWriter(data.Length + 4, Allocator.Temp);
            writer.WriteValueSafe(data.Length);
            writer.WriteBytesSafe(data);
            // Fragmented delivery lets a message exceed one packet. Sequenced delivery keeps the
            // game messages in order.
            manager.CustomMessagingManager.SendNamedMessage(name, target, writer,
                                                            NetworkDelivery.ReliableFragmentedSequenced);
        }

        private static byte[] Read(FastBufferReader reader)
        {
            reader.ReadValueSafe(out int length);
            // Check the length prefix against the bytes actually left before allocating. With 10
            // bytes remaining, a prefix of 11 or -1 throws instead of allocating or over-reading.
            if (length < 0 || length > reader.Length - reader.Position)
                throw new OverflowException("Message length exceeds the received data.");
            var data = new byte[length];
            reader.ReadBytesSafe(ref data, length);
            return data;
        }

        private void OnMessageToHost(ulong senderId, FastBufferReader reader)
            => Host?.OnMessage(senderId, Read(reader));

        private void OnMessageToClient(ulong senderId, FastBufferReader reader)
        {
            Client?.OnMessage(Read(reader));
            // Status changes only after the host has welcomed this player.
            if (Client != null && Client.Welcomed) Status = "Connected.";
        }

        public string Status { get; private set; } = "Disconnected";
    }

    /// <summary>
    /// Signs this game in to Unity's services (anonymously — no account needed) and
    /// makes sure it's done exactly once, before either side touches Relay.
    /// </summary>
    internal static class RelaySignIn
    {
        private static System.Threading.Tasks.Task initTask;

        public static async System.Threading.Tasks.Task EnsureAsync()
        {
            // Concurrent callers share one initialisation task. A faulted one is replaced so a
            // later call can retry.
            if (initTask == null || initTask.IsFaulted) initTask = InitAsync();
            await initTask;
            // Sign-in is checked on every call, since initialisation alone does not sign in.
            if (!AuthenticationService.Instance.IsSignedIn)
                await AuthenticationService.Instance.SignInAnonymouslyAsync();
        }

        private static async System.Threading.Tasks.Task InitAsync()
        {
            // Already initialised elsewhere, so the profile option is never applied twice.
            if (UnityServices.State == ServicesInitializationState.Initialized) return;
            var options = new InitializationOptions();
            string profile = Profile();
            if (profile != null) options.SetProfile(profile); // works across multiple copies on one machine
            await UnityServices.InitializeAsync(options);
        }

        /// <summary>Reconnecting reuses the player's saved identity, which must differ per copy.</summary>
        private static string Profile()
        {
            string[] args = Environment.GetCommandLineArgs();
            int flag = Array.IndexOf(args, "-dcToken");
            // No flag or no value after it means the default profile.
            if (flag < 0 || flag + 1 >= args.Length) return null;
            var clean = new System.Text.StringBuilder();
            string token = args[flag + 1];
            // Only letters, digits, '-' and '_' are kept, so "p1 one!" becomes "p1one".
            for (int i = 0; i < token.Length; i++)
                if (char.IsLetterOrDigit(token[i]) || token[i] == '-' || token[i] == '_')
                    clean.Append(token[i]);
            // Capped at 30 characters. A token with nothing usable falls back to the default
            // profile.
            return clean.Length == 0 ? null : clean.ToString(0, Math.Min(30, clean.Length));
        }

        /// <summary>A sentence fit for the screen instead of a stack trace.</summary>
        public static string Explain(Exception e, bool joining = false)
        {
            if (e is RelayServiceException relay)
            {
                // A missing code or allocation only means a bad code when joining.
                if (joining && (relay.Reason == RelayExceptionReason.JoinCodeNotFound ||
                                relay.Reason == RelayExceptionReason.AllocationNotFound))
                    return "No game with this code exists (or it has ended). Check the code.";
                if (relay.Reason == RelayExceptionReason.NetworkError)
                    return "Couldn't reach the Unity Relay service. Are you connected to the internet?";
                return "Unity Relay refused the request: " + relay.Reason;
            }
            if (e is AuthenticationException || e is RequestFailedException)
                return "Signing in to Unity services failed. Check your internet connection.";
            return "The online service failed: " + e.Message;
        }
    }
}
