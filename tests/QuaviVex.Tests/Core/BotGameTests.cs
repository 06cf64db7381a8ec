/*
 * Plays complete games to the end through Core's own match loop and checks each one. Most games
 * come from CoreKit.BotGame, which runs MatchRunner with BalanceReport's default bot and hands
 * back the finished Game; one test builds SimpleBots itself. Every game first passes the shared
 * AssertFinished check. Each variant then checks its own winner rule against the final seats:
 * roles, free-for-all and team duel. The last test runs seeded batches through BalanceReport and
 * checks its totals and its Markdown.
 */
using System.Linq;
using QuaviVex.Core;
using QuaviVex.Core.Bots;
using QuaviVex.Core.Simulation;
using Xunit;

namespace QuaviVex.Tests.Core
{
    /// <summary>Whole games played to the end by Core's bots, in each variant, and the balance report.</summary>
    public class BotGameTests
    {
        // Every game ends on its own (no step cap, no time limit), no bot is refused a move,
        // and the winners are exactly the seats the variant's rule names.
        static void AssertFinished(MatchResult r, Game g)
        {
            // The second argument to each assertion is the message xUnit prints on failure, so a
            // timeout or a refused command shows its reason or its first rejection.
            Assert.Equal(Phase.GameOver, g.Phase);
            Assert.False(r.TimedOut, r.Reason);
            Assert.True(r.RejectedCommands == 0, r.FirstRejection);
            Assert.NotEmpty(r.WinnerIds);
        }

        [Fact]
        public void RolesGameIsPlayedToTheEndAtEveryTableSize()
        {
            int buys = 0, haunts = 0;
            // Seats 4 to 7 with seeds 1 to 3 make twelve games; the two counters add up over all
            // of them, so the check after the loop passes if any one game saw a buy and any one
            // saw a haunt.
            for (int players = 4; players <= 7; players++)
                for (int seed = 1; seed <= 3; seed++)
                {
                    var (r, g) = CoreKit.BotGame(players, seed);
                    AssertFinished(r, g);
                    // Both sides are sorted first, so this compares which roles were dealt and how
                    // many times each, whatever seat holds them.
                    Assert.Equal(Rules.RolesFor(players).OrderBy(x => x), r.Roles.OrderBy(x => x));
                    // The law's side takes every Marshal and Ranger whether alive or dead, while a
                    // Drifter win counts only the Drifters still alive.
                    var side = r.Winner switch
                    {
                        Role.Marshal => g.Players.Where(p => p.Role is Role.Marshal or Role.Ranger),
                        Role.Bandit => g.Players.Where(p => p.Role == Role.Bandit),
                        Role.Drifter => g.Players.Where(p => p.Role == Role.Drifter && p.IsAlive),
                        _ => throw new Xunit.Sdk.XunitException("roles game won by " + r.Winner),
                    };
                    // Assert.Equal on two sequences compares them element by element, so WinnerIds
                    // must list the winners in the order g.Players holds them.
                    Assert.Equal(side.Select(p => p.Id), r.WinnerIds);
                    // The Marshal falls exactly when the law loses.
                    Assert.Equal(r.Winner == Role.Marshal, g.Players.Single(p => p.Role == Role.Marshal).IsAlive);
                    buys += r.MarketBuys; haunts += r.Haunts;
                }
            // The bots' market and Boot Hill codes reach the game (a wrong code would be refused above).
            Assert.True(buys > 0 && haunts > 0, $"buys {buys}, haunts {haunts}");
        }

        [Fact]
        public void SimpleBotsFinishARolesGame()
        {
            for (int seed = 1; seed <= 3; seed++)
            {
                Game g = null;
                // MatchRunner calls this factory once per seat, and each bot gets s * 7 + id as
                // its seed; for s = 2, seats 0 to 4 get 14 to 18.
                var r = MatchRunner.Play(5, seed, (id, s) => new SimpleBot(s * 7 + id), finished: x => g = x);
                AssertFinished(r, g);
            }
        }

        [Fact]
        public void FreeForAllIsWonByTheToughestLeftStanding()
        {
            foreach (var players in new[] { 3, 5 })
                for (int seed = 1; seed <= 3; seed++)
                {
                    var (r, g) = CoreKit.BotGame(players, seed, new GameConfig { FreeForAll = true });
                    AssertFinished(r, g);
                    Assert.All(g.Players, p => Assert.Equal(Role.Gunslinger, p.Role));
                    Assert.Equal(Role.Gunslinger, r.Winner);
                    var alive = g.Players.Where(p => p.IsAlive).ToList();
                    // The winners are every survivor tied at the highest Life; if the survivors
                    // have 3, 3 and 1 life, both players on 3 win.
                    Assert.Equal(alive.Where(p => p.Life == alive.Max(a => a.Life)).Select(p => p.Id), r.WinnerIds);
                }
        }

        [Fact]
        public void TeamDuelIsWonByOneWholeColour()
        {
            for (int seed = 1; seed <= 4; seed++)
            {
                var (r, g) = CoreKit.BotGame(6, seed, new GameConfig { TeamDuel = true });
                AssertFinished(r, g);
                // Six seats split into three Red; the next checks accept only Red or Blue as the
                // winning colour.
                Assert.Equal(3, g.Players.Count(p => p.Role == Role.Red));
                Assert.Contains(r.Winner, new[] { Role.Red, Role.Blue });
                Assert.Equal(g.Players.Where(p => p.Role == r.Winner).Select(p => p.Id), r.WinnerIds);
                // Together with the next line, this means at least one player of the winning
                // colour is alive and no player of any other role is.
                Assert.Contains(g.Players, p => p.IsAlive && p.Role == r.Winner);
                Assert.DoesNotContain(g.Players, p => p.IsAlive && p.Role != r.Winner);
            }
        }

        [Fact]
        public void BalanceReportSumsSeededGamesIntoMarkdown()
        {
            var four = BalanceReport.Run(4, 4);
            var six = BalanceReport.Run(6, 3, firstSeed: 20);
            Assert.Equal((4, 4), (four.Games, four.Players));
            // Four games give four wins in total, so each game credits exactly one winning role.
            Assert.Equal(4, four.Wins.Values.Sum());
            Assert.Equal(0, four.RejectedCommands + six.RejectedCommands);
            // Each game seats 4 characters; the character tally counts every seat once.
            Assert.Equal(16, four.CharacterWins.Values.Sum(v => v.Games));
            var one = MatchRunner.Play(4, 1, BalanceReport.DefaultBot);
            // A single seeded match is used as well, to show that shots and played cards are
            // counted.
            Assert.True(four.AvgTurns > 0 && one.Shots > 0 && one.CardsPlayed.Count > 0);

            var md = BalanceReport.ToMarkdown(new[] { four, six }, "Balance");
            Assert.StartsWith("# Balance", md);
            // FormattableString.Invariant keeps the decimal point whatever the current culture is;
            // a win share of 0.25 prints as "25.0 %".
            Assert.Contains(System.FormattableString.Invariant($"| 4 | 4 | {four.WinShare(Role.Marshal) * 100:0.0} %"), md);
            Assert.Contains("| 6 | 3 |", md);
            Assert.Contains("## Characters", md);
            Assert.Contains("- shot: ", md);
            // Seeded: the same games give the same report.
            Assert.Equal(md, BalanceReport.ToMarkdown(new[] { BalanceReport.Run(4, 4), BalanceReport.Run(6, 3, firstSeed: 20) }, "Balance"));
        }
    }
}
