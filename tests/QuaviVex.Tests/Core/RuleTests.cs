/*
 * Checks a few core rules that are easy to get wrong, each test building its own game with nothing
 * shared between tests. A test either rigs a game through CoreKit with fixed characters or deals
 * one through a loopback host. It sets the situation through the Seam helper, which calls Game's
 * internal Test* methods by reflection. It then acts through PlayCard, EndTurn, bot commands or
 * network clients, and reads the outcome from the event log and player state.
 */
using System.Linq;
using QuaviVex.Core;
using QuaviVex.Core.Bots;
using QuaviVex.Core.Net;
using QuaviVex.Core.Simulation;
using Xunit;

namespace QuaviVex.Tests.Core
{
    /// <summary>Core rules that are easy to get wrong: bots' duel answers, negative seeds, the lucky-coin re-roll, bot codes, bot names.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Takes the last matching card, so with duplicates the newest copy is played;
        /// First/Last-style lookup throws if the hand holds none.
        /// </summary>
        static int Uid(Game g, int player, CardDef def) => g.Players[player].Hand.Last(c => c.Def == def).Uid;

        [Fact]
        public void SmartBotBacksDownFromAFriendsDuelWhileItCanAffordIt()
        {
            // The same duel at two life totals: at 4 life the bot is expected to back down, at 2
            // to fire back.
            foreach (var (life, answer) in new[] { (4, "backdown"), (2, "fireback") })
            {
                var g = CoreKit.Rigged(CoreKit.FiveRoles, "tom", "tom", "tom", "tom", "tom");
                g.Seam("TestSetLife", 1, life);
                // The hand is replaced by a single Duel, so Uid finds exactly that card.
                g.Seam("TestSetHand", 0, new[] { CardCatalog.Duel });
                Assert.True(g.PlayCard(0, Uid(g, 0, CardCatalog.Duel), 1).Success);   // the Marshal calls out his Ranger
                Assert.Equal(RequestKind.Duel, g.Request.Kind);
                // One act by the bot on seat 1 must report that it did something.
                Assert.True(new BotSeat(1, new SmartBot(3)).Act(g));
                // The answer is read from the latest Responded event by seat 1.
                Assert.Equal(answer, g.Events.Last(e => e.Type == GameEventType.Responded && e.Actor == 1).Text);
            }
        }

        [Fact]
        public void NegativeSeedsStillSeatBots()
        {
            // int.MinValue is the one int with no positive counterpart, so it is tried next to an
            // ordinary negative seed.
            foreach (var seed in new[] { -7, int.MinValue })
            {
                for (int seat = 0; seat < 4; seat++) Assert.NotNull(BalanceReport.DefaultBot(seat, seed));
                var net = new LoopbackNetwork();
                net.Connect("Ann");
                Assert.True(net.Host.StartGame(4, seed).Success);
            }
            // A whole bot game on a negative seed must still run to the end.
            Assert.Equal(Phase.GameOver, CoreKit.BotGame(4, -7).Game.Phase);
        }

        [Fact]
        public void LuckyCoinReRollsAtTheSameOdds()
        {
            // Evelyn (Lucky Star) is hogtied: her turn is played on chambers 1-3, and her coin re-rolls a miss.
            var g = CoreKit.Rigged(CoreKit.FiveRoles, "tom", "evelyn", "tom", "tom", "tom");
            g.Seam("TestEquip", 1, CardCatalog.Jail);
            g.Seam("TestEquip", 1, CardCatalog.Lucky);
            // Spins are queued in order: 6 for the Jail check, then 4 for the coin's re-roll; both
            // fall outside 1-3, so both miss.
            g.Seam("TestSetSpin", 6);
            g.Seam("TestSetSpin", 4);
            // An empty hand means ending the turn asks for no discard.
            g.Seam("TestClearHand", 0);
            Assert.True(g.EndTurn(0).Success);
            var spins = g.Events.Where(e => e.Type == GameEventType.CardFlipped && e.Actor == 1).ToList();
            Assert.Equal(new[] { (3, 6, false), (3, 4, false) }, spins.Select(e => (e.Target, e.Amount, e.Flag)));
            // The coin is spent by the re-roll.
            Assert.DoesNotContain(g.Players[1].Equipment, c => c.Def == CardCatalog.Lucky);
            Assert.NotEqual(1, g.CurrentPlayer);   // the re-roll missed too: her turn is lost
        }

        [Fact]
        public void BotCodesReachTheGame()
        {
            var g = CoreKit.Rigged(CoreKit.FiveRoles, "tom", "tom", "tom", "tom", "tom");
            g.Seam("TestSetHand", 0, new[] { CardCatalog.GoldPan, CardCatalog.HushMoney });
            Assert.True(g.PlayCard(0, Uid(g, 0, CardCatalog.GoldPan)).Success);
            Assert.True(g.PlayCard(0, Uid(g, 0, CardCatalog.HushMoney), 2).Success);
            int purse = g.Players[2].Nuggets;
            // Player 2 answers the Hush Money with the PickHead code and is expected to be bribed
            // by seat 0 and gain 2 nuggets.
            Assert.True(BotCommand.Respond((int)BotCode.PickHead).ApplyTo(g, 2).Success);   // a bot takes the money
            Assert.Equal((0, purse + 2), (g.Players[2].BribedBy, g.Players[2].Nuggets));

            // Player 1 must be out of the game to haunt as a ghost.
            g.Seam("TestEliminate", 1);
            Assert.True(BotCommand.Play((int)BotCode.Haunt, targetCard: Game.GhostCode(GhostAct.SeeRoles)).ApplyTo(g, 1).Success);
            Assert.True(g.Players[1].SawRoles);
            Assert.True(BotCommand.Play((int)BotCode.Haunt, 3, Game.GhostCode(GhostAct.ColdBreath)).ApplyTo(g, 1).Success);
            Assert.True(g.Players[3].Chilled);
        }

        [Fact]
        public void ABotsNameIsRefusedToJoinersOnlyOnceTheBotsAreNamed()
        {
            var net = new LoopbackNetwork();
            var people = new[] { net.Connect("Ann").client, net.Connect("Ada").client };
            // Before the deal, the second joiner is welcomed.
            Assert.True(people[1].Welcomed);   // before the deal a bot's name is anyone's
            net.Host.StartGame(5, 3);
            // At most five rounds of tick, pump and choose; the loop stops as soon as character
            // selection ends.
            for (int i = 0; i < 5 && net.Host.Game.Phase == Phase.CharacterSelection; i++)
            {
                net.Host.Tick(1f);
                net.Pump();
                foreach (var c in people.Where(c => c.View.OwnOffer.Count > 0)) c.Send(BotCommand.Choose(c.View.OwnOffer[0].Id));
                net.Pump();
            }
            // A bot's seat name with its " (bot)" suffix stripped.
            var bot = net.Host.Game.Players.First(p => p.Name.EndsWith(" (bot)")).Name.Replace(" (bot)", "");
            Assert.Contains(bot, net.Connect(bot).client.RefusedReason);
            // Any other name is refused too, because the game has started.
            Assert.Equal("The game is already running.", net.Connect("Zed").client.RefusedReason);
        }
    }
}
