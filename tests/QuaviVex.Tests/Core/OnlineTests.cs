using System.Collections.Generic;
using System.Linq;
using QuaviVex.Core;
using QuaviVex.Core.Bots;
using QuaviVex.Core.Net;
using Xunit;

namespace QuaviVex.Tests.Core
{
    /// <summary>The online protocol in one process: a HostSession and RemoteClients over Core's LoopbackNetwork.</summary>
    public class OnlineTests
    {
        /// <summary>A person at a client: a SmartBot deciding on the view the wire brought, as the autopilot does.</summary>
        sealed class Guest
        {
            public RemoteClient Client;
            public ulong Id;
            public SmartBot Brain = new SmartBot(5);
            public bool Clocked;   // the host has run a turn clock on this guest: a person, not a bot, holds the seat
            PlayerView actedOn;

            public void Act()
            {
                foreach (var e in Client.FetchNewEvents()) Brain.Observe(e);
                var v = Client.View;
                if (v == null || v == actedOn) return;
                Clocked |= Client.ClockActor == v.ViewerId;
                var cmd = Brain.Decide(v);
                if (cmd.Type == BotCommandType.None) return;
                actedOn = v;
                Assert.True(Client.Send(cmd).Success);
            }
        }

        static LoopbackNetwork NewTable()
        {
            var net = new LoopbackNetwork();
            net.Host.BotDelay = 0; net.Host.NoonIntroSeconds = 0; net.Host.NoonBotWait = 0;
            net.Host.TurnTimeout = 600;   // never runs out here, but is announced to whoever holds the turn
            return net;
        }

        static Guest Join(LoopbackNetwork net, string name, string token = null)
        {
            var (id, client) = net.Connect(name, token);
            return new Guest { Client = client, Id = id };
        }

        /// <summary>Host ticks and guests answer until the game is over (or <paramref name="until"/> holds).</summary>
        static void PlayOn(LoopbackNetwork net, IEnumerable<Guest> guests, System.Func<bool> until = null)
        {
            for (int i = 0; i < 20000 && net.Host.Game.Phase != Phase.GameOver; i++)
            {
                if (until != null && until()) return;
                net.Host.Tick(1f);
                net.Pump();
                foreach (var g in guests) { g.Act(); net.Pump(); }
            }
            Assert.Equal(Phase.GameOver, net.Host.Game.Phase);
        }

        [Fact]
        public void GuestsJoinPlayAGameThroughRematchAndComeBackWithTheirToken()
        {
            var net = NewTable();
            var ann = Join(net, "Ann");
            var bob = Join(net, "  Bob  ");
            Assert.True(ann.Client.Welcomed && bob.Client.Welcomed);
            Assert.Equal(new[] { "Ann", "Bob" }, bob.Client.LobbyNames);
            var look = new PublicProfile(12, "title.rank1", "revolver.nickel");
            ann.Client.SetProfile(look);

            // The deal: two people, three bots; each client sees its own seat.
            Assert.True(net.Host.StartGame(5, 7).Success);
            net.Pump();
            int annSeat = net.Host.Members.Single(m => m.Name == "Ann").PlayerId;
            int bobSeat = net.Host.Members.Single(m => m.Name == "Bob").PlayerId;
            Assert.Equal(annSeat, ann.Client.View.ViewerId);
            Assert.Equal(bobSeat, bob.Client.View.ViewerId);
            Assert.Equal(look.Fingerprint(), bob.Client.Profiles[annSeat].Fingerprint());

            // Bob drops mid-game; a bot keeps his seat until he comes back with his token.
            var guests = new List<Guest> { ann, bob };
            PlayOn(net, guests, () => net.Host.Game.Turn >= 3);
            net.Disconnect(bob.Id);
            guests.Remove(bob);
            Assert.Contains(bobSeat, ann.Client.AwayPlayers);
            PlayOn(net, guests, () => net.Host.Game.Turn >= 6);
            var back = Join(net, "Bob", bob.Client.Token);
            Assert.Null(back.Client.RefusedReason);
            Assert.Equal(bobSeat, back.Client.View.ViewerId);
            Assert.Empty(ann.Client.AwayPlayers);
            Assert.NotEqual(Phase.GameOver, net.Host.Game.Phase);
            guests.Add(back);
            PlayOn(net, guests);
            Assert.True(back.Clocked, "the host waits on the returning guest again, not on a bot");
            Assert.Equal(net.Host.Game.Result.WinnerIds, ann.Client.View.Result.WinnerIds);
            Assert.Equal(0, ann.Client.ErrorSerial + back.Client.ErrorSerial);

            // The rematch: the same table dealt again, a new game number, played to the end.
            Assert.True(net.Host.Rematch(8).Success);
            net.Pump();
            Assert.Equal(1, ann.Client.GameNumber);
            Assert.Equal(5, ann.Client.View.Players.Count);
            Assert.Equal(Phase.CharacterSelection, ann.Client.View.Phase);
            PlayOn(net, guests);
            Assert.Equal(0, ann.Client.ErrorSerial + back.Client.ErrorSerial);
        }

        [Fact]
        public void HostRefusesAClientOfAnotherVersion()
        {
            var refused = new List<byte[]>();
            var host = new HostSession((id, data) => refused.Add(data));
            host.OnMessage(1, NetCodec.Build(MessageType.Hello, w => { w.Write(NetCodec.ProtocolVersion - 1); w.Write("Old"); w.Write("t"); }));
            var old = new RemoteClient(_ => { }, "Old");
            foreach (var m in refused) old.OnMessage(m);
            Assert.False(old.Welcomed);
            Assert.Contains("version", old.RefusedReason);
            Assert.Empty(host.Members);
        }
    }
}
