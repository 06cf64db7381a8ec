/*
 * Plays online between two copies of the game over loopback: a host Running and a guest, which is
 * either a second Scene in the same engine world or a separate player process. Wait steps the
 * shared engine loop through host.Frames in real time, so the sockets make progress and both
 * scenes advance together. Since both copies share PlayerPrefs, each start sets its own reconnect
 * token just before it connects. Tests join by address or by code (with relay codes kept in a
 * fresh shared folder), check that both sides reach the same end, and cover dropouts, refusals and
 * connection errors. Most tests end with host.Stop.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using QuaviVex.Core;
using QuaviVex.Core.Net;
using QuaviVex.Networking;
using QuaviVex.Player;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace QuaviVex.Tests.Online
{
    /// <summary>
    /// Online play over the real NetcodeOnlineService on 127.0.0.1: the player's scene hosts, a second
    /// scene built by the player's own code in the same world joins (or a player process does).
    /// </summary>
    public class OnlineTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so these start out unset every time.
        /// </summary>
        Running host;
        Scene guest;

        /// <summary>The host's run and a guest scene beside it, both with short bot delays and the autopilot on.</summary>
        void TwoCopies(bool autoplay = true)
        {
            // The host runs Running.Start first, which starts from an empty world; the guest scene
            // is built after it so it is not cleared.
            host = Running.Start();
            guest = Scene.Build();
            host.Frames(2);
            foreach (var s in new[] { host.Scene, guest })
            {
                // Short bot delays keep whole games within the wait limits.
                s.Controller.BotDelay = 0.1f;
                s.AutoPilot.Active = autoplay;
            }
        }

        /// <summary>Both copies share PlayerPrefs here, so each start takes its own reconnect token.</summary>
        static void Token(string token) => PlayerPrefs.SetString("dc.reconnectToken", token);

        /// <summary>Frames in real time (sockets and relay answers need it) until <paramref name="done"/> holds.</summary>
        void Wait(Func<bool> done, double seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                // Checked before every frame, so a condition that never holds fails after the
                // given seconds instead of hanging.
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "not reached in time");
                host.Frames(1, 0.1f);
                // Sleeping briefly lets real time pass for socket and relay traffic between
                // frames.
                Thread.Sleep(1);
            }
        }

        static ushort FreePort()
        {
            // Port 0 lets the OS pick a free loopback port, which is read back and released for
            // the game to bind.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return (ushort)port;
        }

        /// <summary>Runs <paramref name="body"/> with QUAVIVEX_SHARED (where relay codes live) in a fresh folder.</summary>
        static void WithSharedFolder(Action body)
        {
            string saved = Environment.GetEnvironmentVariable("QUAVIVEX_SHARED");
            Environment.SetEnvironmentVariable("QUAVIVEX_SHARED", Kit.NewFolder());
            try { body(); }
            finally { Environment.SetEnvironmentVariable("QUAVIVEX_SHARED", saved); }
        }

        /// <summary>
        /// Null until a session exists, so waits can poll these before the deal.
        /// </summary>
        PlayerView HostView => host.Scene.Controller.Session?.View;
        PlayerView GuestView => guest.Controller.Session?.View;
        HostSession Table => host.Scene.Online.Host;

        /// <summary>Ann hosts on a free port, Bob joins by address, and four seats are dealt.</summary>
        ushort DealtByAddress()
        {
            TwoCopies();
            ushort port = FreePort();
            // Each token is set right before its own connect, since both copies read the same
            // PlayerPrefs.
            Token("ann"); host.Scene.Controller.StartHosting("Ann", port);
            Token("bob"); guest.Controller.Join("Bob", "127.0.0.1", port);
            Wait(() => Table.Members.Count == 2);
            // A null result means the deal went ahead; four seats with two people leaves two for
            // bots.
            Assert.Null(host.Scene.Controller.HostStartGame(4));
            return port;
        }

        [Fact]
        public void ByAddressTheGuestJoinsBothPlayToTheSameEndAndARematch()
        {
            using var errors = new Hud.HudKit.Errors();         // a guest's first frame at the table included
            DealtByAddress();
            for (int game = 1; game <= 2; game++)
            {
                // Waits up to 60 s for game number `game` to reach GameOver on both sides.
                Wait(() => guest.Controller.GameNumber == game && GuestView?.Phase == Phase.GameOver && HostView?.Phase == Phase.GameOver, 60);
                Assert.Equal(new[] { "Ann", "Bob" }, GuestView.Players.Select(p => p.Name).Intersect(new[] { "Ann", "Bob" }).OrderBy(n => n));
                Assert.Equal(4, GuestView.Players.Count);
                Assert.Equal(HostView.Result.WinningRole, GuestView.Result.WinningRole);
                // A null result means the rematch started; its game is checked in the loop's
                // second pass.
                if (game == 1) Assert.Null(host.Scene.Controller.Rematch());
            }
            host.Stop();
        }

        [Fact]
        public void ByCodeTheHostShowsACodeAndTheGuestJoinsWithIt() => WithSharedFolder(() =>
        {
            TwoCopies();
            Token("ann"); host.Scene.Controller.HostWithCode("Ann");
            // The join code arrives asynchronously, so the guest waits for it before joining.
            Wait(() => host.Scene.Online.JoinCode != null);
            Token("bob"); guest.Controller.JoinWithCode("Bob", host.Scene.Online.JoinCode);
            Wait(() => Table.Members.Count == 2);
            Assert.Null(host.Scene.Controller.HostStartGame(4));
            Wait(() => GuestView?.Phase == Phase.GameOver && HostView?.Phase == Phase.GameOver, 60);
            Assert.Equal(HostView.Result.WinningRole, GuestView.Result.WinningRole);
            host.Stop();
        });

        [Fact]
        public void AGuestThatDropsOutGetsItsSeatBackAndANewcomerIsRefused()
        {
            ushort port = DealtByAddress();
            // Past character selection the seat is dealt, so ViewerId is Bob's final seat.
            Wait(() => GuestView != null && GuestView.Phase != Phase.CharacterSelection);
            int seat = GuestView.ViewerId;

            guest.Controller.ShowMenu();   // Bob's connection goes
            // Bob stays a member, marked disconnected, so his seat is kept.
            Wait(() => !Table.Members.First(m => m.Name == "Bob").Connected);

            // Someone new after the deal, while Bob's seat is free, is still refused.
            var cid = new GameObject("Cid").AddComponent<NetcodeOnlineService>();
            // A third service in the same world tries to join while Bob's seat is free.
            Token("cid"); cid.StartClient("Cid", "127.0.0.1", port);
            Wait(() => cid.Client.RefusedReason != null);
            Assert.Equal("The game is already running.", cid.Client.RefusedReason);

            // Bob reconnects with the same token as before and must get the same seat back.
            Token("bob"); guest.Controller.Join("Bob", "127.0.0.1", port);
            Wait(() => GuestView != null);
            Assert.Equal(seat, GuestView.ViewerId);
            Assert.True(Table.Members.First(m => m.Name == "Bob").Connected);
            Wait(() => GuestView.Phase == Phase.GameOver, 60);
            host.Stop();
        }

        [Fact]
        public void WhenTheHostLeavesTheGuestLogsHostLostAndQuits()
        {
            host = Running.Start();
            ushort port = FreePort();
            host.Scene.Controller.StartHosting("Ann", port);
            var seen = new StringBuilder();
            // The guest is a separate player process that joins by address, plays on autopilot and
            // quits at game over.
            using var bob = Kit.StartPlayer(Kit.NewFolder(), "-dcJoin", $"127.0.0.1:{port}", "-dcName", "Bob",
                                            "-dcAutoplay", "-dcQuitOnGameOver", "-dcNoSteam");
            bob.OutputDataReceived += (_, e) => { lock (seen) seen.AppendLine(e.Data); };
            bob.BeginOutputReadLine();
            try
            {
                Wait(() => Table.Members.Count == 2, 30);
                Assert.Null(host.Scene.Controller.HostStartGame(4));
                // Waits for the guest's output to say it is at the table before the host leaves.
                Wait(() => { lock (seen) return seen.ToString().Contains("at the table"); }, 30);
                host.Scene.Controller.ShowMenu();   // the host leaves the game
                Assert.True(bob.WaitForExit(15000), "the guest did not quit");
                // Exit code 0 means losing the host ends the guest normally.
                Assert.Equal(0, bob.ExitCode);
                lock (seen) Assert.Contains("HOST LOST", seen.ToString());
            }
            finally { if (!bob.HasExited) bob.Kill(true); host.Stop(); }
        }

        [Fact]
        public void ATakenPortAndAPortNobodyListensOnAreReported()
        {
            TwoCopies(autoplay: false);
            // A TCP listener holds the port so that hosting on it is reported as failing.
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            ushort port = (ushort)((IPEndPoint)taken.LocalEndpoint).Port;
            try
            {
                host.Scene.Controller.StartHosting("Ann", port);
                host.Frames(2);
                Assert.True(host.Shows($"Couldn't host on port {port} (is it free?)."));
            }
            finally { taken.Stop(); }

            // A fresh free port with nobody listening; the client must end up with HostLost.
            guest.Controller.Join("Bob", "127.0.0.1", FreePort());
            Wait(() => guest.Controller.Online.Client.HostLost);
            Assert.Equal("The connection to the host was lost.", guest.Controller.Online.Status);
            host.Stop();
        }

        [Fact]
        public void AWrongCodeAndAnotherGameVersionAreRefused() => WithSharedFolder(() =>
        {
            TwoCopies(autoplay: false);
            // A code that no host has registered in the fresh shared folder.
            guest.Controller.JoinWithCode("Bob", "ZZ22ZZ");
            Wait(() => guest.Controller.Online.Client.HostLost);
            Assert.StartsWith("No game with this code exists", guest.Controller.Online.Status);

            // A copy of another version greets the host over the wire; the refusal comes back to it.
            ushort port = FreePort();
            Token("ann"); host.Scene.Controller.StartHosting("Ann", port);
            // A bare NetworkManager with UnityTransport stands in for a copy of another version,
            // bypassing NetcodeOnlineService; RemoteClient decodes what the host sends back.
            var old = new GameObject("Old");
            var manager = old.AddComponent<NetworkManager>();
            var transport = old.AddComponent<UnityTransport>();
            manager.NetworkConfig.NetworkTransport = transport;
            transport.SetConnectionData("127.0.0.1", port);
            var answer = new RemoteClient(_ => { }, "Old", "old");
            manager.OnClientConnectedCallback += id =>
            {
                // Host messages come as an int length followed by that many bytes, which are
                // handed to RemoteClient.
                manager.CustomMessagingManager.RegisterNamedMessageHandler("dc.toClient", (_, reader) =>
                {
                    reader.ReadValueSafe(out int length);
                    var data = new byte[length];
                    reader.ReadBytesSafe(ref data, length);
                    answer.OnMessage(data);
                });
                // A Hello whose protocol version is one above this build's, so the host must
                // refuse it.
                byte[] hello = NetCodec.Build(MessageType.Hello, w => { w.Write(NetCodec.ProtocolVersion + 1); w.Write("Old"); w.Write("old"); });
                // Four extra bytes for the int length prefix written before the message.
                using var writer = new FastBufferWriter(hello.Length + 4, Allocator.Temp);
                writer.WriteValueSafe(hello.Length);
                writer.WriteBytesSafe(hello);
                manager.CustomMessagingManager.SendNamedMessage("dc.toHost", NetworkManager.ServerClientId, writer);
            };
            Assert.True(manager.StartClient());
            Wait(() => answer.RefusedReason != null);
            Assert.StartsWith("Different game version", answer.RefusedReason);
            // The refused copy is never added to the table.
            Assert.DoesNotContain(Table.Members, m => m.Name == "Old");
            host.Stop();
        });

        [Fact]
        public void FromTheMenuTheHostGetsACodeTheGuestJoinsWithItAndStartGameDeals() => WithSharedFolder(() =>
        {
            TwoCopies(autoplay: false);
            VisualElement guestScreen = guest.Document.rootVisualElement;
            Assert.True(ScreenInput.Set(host.Root, "Name", "Ann"));
            host.Click("Multiplayer");
            Token("ann"); host.Click("Host a game");
            // Waits until the code is both issued and shown on the host's screen.
            Wait(() => host.Scene.Online.JoinCode != null && host.Shows(host.Scene.Online.JoinCode));

            Assert.True(ScreenInput.Set(guestScreen, "Name", "Bob"));
            Assert.True(ScreenInput.Click(guestScreen, "Multiplayer"));
            // The guest screen only updates when the shared loop runs, which is done through the
            // host.
            host.Frames(1);
            ScreenInput.Visible(guestScreen).OfType<TextField>().Single(t => t.textEdition.placeholder == "CODE")
                .value = host.Scene.Online.JoinCode.ToLowerInvariant();
            Token("bob");
            Assert.True(ScreenInput.Click(guestScreen, "Join"));
            // The host lists Bob, and Bob's screen shows the waiting line.
            Wait(() => host.Shows("•  Bob") && ScreenInput.Find(guestScreen, "Waiting for the host to start the game…") != null);

            host.Click("Start game");
            Wait(() => HostView != null && GuestView != null);
            Assert.Equal(new[] { "Ann", "Bob" }, GuestView.Players.Select(p => p.Name).Intersect(new[] { "Ann", "Bob" }).OrderBy(n => n));
            host.Stop();
        });
    }
}
