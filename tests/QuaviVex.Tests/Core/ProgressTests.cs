/*
 * Turns finished games into progress and checks the result. A seeded bot game's per-seat events go
 * through MatchAchievements, and the XP slip comes from Progression.MatchXp. Progression's level,
 * remaining-XP and tier tables are checked at fixed points and at long.MaxValue. A rigged game is
 * then ended one fall at a time to test a ghost's Boot Hill calls and how they pay out. Last,
 * MatchStory's moments and awards are checked against counts taken straight from the game's event
 * log.
 */
using System.Collections.Generic;
using System.Linq;
using QuaviVex.Core;
using Xunit;

namespace QuaviVex.Tests.Core
{
    /// <summary>What a finished match is worth: achievements, XP, level and rank, Boot Hill calls, the match story.</summary>
    public class ProgressTests
    {
        [Fact]
        public void FinishedMatchEarnsAchievementsAndAnXpSlip()
        {
            var (r, g) = CoreKit.BotGame(5, 3);
            // An online game that this seat hosted with four humans, so every seat should earn
            // HOST_GAME and ONLINE_FULL_TABLE.
            var online = new MatchContext { Online = true, Host = true, Humans = 4 };
            foreach (var seat in g.Players)
            {
                int me = seat.Id;
                bool won = r.WinnerIds.Contains(me);
                // This is the seat's own filtered event list, copied into a list so the same
                // events can be fed a second time below.
                var events = g.GetEventsFor(me).ToList();
                var achievements = new MatchAchievements();
                achievements.Feed(events, g.GetView(me), online);
                var got = achievements.Drain();
                Assert.Contains("HOST_GAME", got.Earned);
                Assert.Contains("ONLINE_FULL_TABLE", got.Earned);
                Assert.Equal(won, got.Earned.Contains("ONLINE_WIN_HUMANS"));
                // Card?. skips Responded events that carry no card; only responses made with a
                // Dodge card count as ducks.
                int dodges = g.Events.Count(e => e.Type == GameEventType.Responded && e.Actor == me && e.Card?.Def.Effect == CardEffect.Dodge);
                // GetValueOrDefault gives 0 when no "ducks" counter was added.
                Assert.Equal(dodges, got.Added.GetValueOrDefault("ducks"));
                // A new game (its GameStarted) lets the same achievement be earned again.
                achievements.Feed(events, g.GetView(me), online);
                Assert.Contains("HOST_GAME", achievements.Drain().Earned);

                // The slip, filled in as the client books an offline match.
                var m = new MatchSummary
                {
                    Won = won, Survived = seat.IsAlive, Role = seat.Role, TablePlayers = 5,
                    Takedowns = events.Count(e => e.Type == GameEventType.PlayerEliminated && e.Actor == me && e.Target != me),
                    TurnsPlayed = events.Count(e => e.Type == GameEventType.TurnStarted && e.Actor == me),
                };
                var lines = Progression.MatchXp(m);
                // The first line is always 60 XP for playing the match.
                Assert.Equal(("Played a match", 60), (lines[0].Label, lines[0].Xp));
                Assert.Equal(won, lines.Any(l => l.Label == "Your side won" && l.Xp == 100));
                // Takedown XP stops at four: 5 takedowns pay 4 * 25 = 100, and no takedowns means
                // no such line.
                Assert.Equal(m.Takedowns > 0, lines.Any(l => l.Xp == System.Math.Min(m.Takedowns, 4) * 25 && l.Label.StartsWith("Takedowns")));
                int gross = lines.Where(l => l.Xp > 0).Sum(l => l.Xp);
                // The summary is not online, so the last line is the bot-table cut, with its XP at
                // or below zero.
                Assert.Equal("Bot table (70 %)", lines[^1].Label);
                // Sum applies the 70 % to the gross positive XP and rounds; 60 + 100 + 50 = 210
                // gives 147.
                Assert.Equal((int)System.Math.Round(gross * 0.7), Progression.Sum(lines));
            }
        }

        [Fact]
        public void XpRulesPlacementLevelsAndRanks()
        {
            // Free-for-all pays by place instead of the win line; online has no bot-table cut.
            var ffa = Progression.MatchXp(new MatchSummary { FreeForAll = true, Won = true, Placement = 2, TablePlayers = 4, Online = true });
            // With Won set, free-for-all still shows no "Your side won" line, only the placing
            // line, and online removes the cut.
            Assert.Equal(new[] { ("Played a match", 60), ("Finished 2nd of 4", 67) }, ffa.Select(l => (l.Label, l.Xp)));

            Assert.Equal((350, 376, 660), (Progression.XpToNext(1), Progression.XpToNext(2), Progression.XpToNext(11)));
            int ten = Progression.TotalXpFor(10);
            // TotalXpFor(10) is the exact XP where level 10 begins, so one XP less is still level
            // 9.
            Assert.Equal((9, 10), (Progression.LevelFor(ten - 1), Progression.LevelFor(ten)));
            // Progress returns the XP into the current level and the XP that level needs; five
            // past the start of level 10 gives (5, XpToNext(10)).
            Assert.Equal((5, Progression.XpToNext(10)), Progression.Progress(ten + 5));
            Assert.Equal(("Greenhorn", "Cowpoke"), (Progression.TierFor(9).Name, Progression.TierFor(10).Name));
            // Any XP past the top is capped at MaxLevel, and Progress there reports (0, 0) because
            // there is no next level.
            Assert.Equal(Progression.MaxLevel, Progression.LevelFor(long.MaxValue));
            Assert.Equal((0, 0), Progression.Progress(long.MaxValue));
            Assert.Equal("Living Legend", Progression.TierFor(Progression.MaxLevel).Name);
        }

        [Fact]
        public void BootHillCallsPayOutThroughAchievementsAndXp()
        {
            var g = CoreKit.Rigged(CoreKit.FiveRoles, "tom", "tom", "tom", "tom", "tom");
            var hill = new BootHill();
            var called = new List<int>();
            hill.CalledFall += called.Add;
            int cursor = 0;
            // Each Follow feeds only the events from the cursor onward and then moves the cursor
            // to the end, so BootHill sees each event once.
            void Follow() { hill.Feed(g.GetEventsFor(1, cursor), g.GetView(1)); cursor = g.Events.Count; }
            Follow();

            // Seat 1 is the Ranger, and it must be dead before the hill treats it as a ghost.
            g.Seam("TestEliminate", 1);      // the Ranger falls and watches from Boot Hill
            Follow();
            Assert.True(hill.IsGhost);
            Assert.False(hill.PickSide(g.GetView(1), Role.Red));   // no teams at this table
            Assert.True(hill.PickSide(g.GetView(1), Role.Marshal)); // four still standing
            Assert.True(hill.PickNext(g.GetView(1), 2));
            Assert.False(hill.PickNext(g.GetView(1), 3));           // one call at a time
            g.Seam("TestEliminate", 2);
            Follow();
            // Seat 2 falling matches the call made for seat 2, so CalledFall fires once, with that
            // seat.
            Assert.Equal(new[] { 2 }, called);
            g.Seam("TestEliminate", 3);
            // With the Bandits and the Drifter gone, the Marshal's side wins, which was the side
            // called while four still stood.
            g.Seam("TestEliminate", 4);
            Follow();
            Assert.Equal(Role.Marshal, g.Result.WinningRole);
            // The side XP is the value SideXp gives for a call made with four players standing,
            // checked next as 30.
            Assert.Equal((1, true, BootHill.SideXp(4)), (hill.NextCalls, hill.SideCalled, hill.SideXpEarned));
            Assert.Equal(30, hill.SideXpEarned);

            var a = new MatchAchievements();
            a.BootHillDone(hill);
            // One correct next call and one correct side call earn these two achievements, drained
            // in this order.
            Assert.Equal(new[] { "CALLED_IT", "ORACLE" }, a.Drain().Earned);
            var lines = Progression.MatchXp(new MatchSummary { Online = true, BootHillCalls = hill.NextCalls, BootHillSideXp = hill.SideXpEarned });
            // One correct next call adds a 15 XP line, and the side call adds its 30 XP.
            Assert.Contains(lines, l => l.Xp == 15 && l.Label.StartsWith("Boot Hill: called the next"));
            Assert.Contains(lines, l => l.Xp == 30 && l.Label == "Boot Hill: called the winning side");
        }

        [Fact]
        public void MatchStoryTellsTheLastTakedownAndSharesAwards()
        {
            var (_, g) = CoreKit.BotGame(6, 5);
            var story = new MatchStory();
            story.Feed(g.GetEventsFor(0));
            Assert.True(story.Over);

            var moments = story.Moments();
            // The story keeps at least one moment and never more than MaxMoments.
            Assert.InRange(moments.Count, 1, MatchStory.MaxMoments);
            var lastFall = g.Events.Last(e => e.Type == GameEventType.PlayerEliminated);
            Assert.Contains(moments, m => m.Kind == MatchStory.MomentKind.Takedown && m.Target == lastFall.Target);
            // Moments come out already ordered by turn.
            Assert.Equal(moments.OrderBy(m => m.Turn).Select(m => m.Turn), moments.Select(m => m.Turn));

            // Falls with no actor (Actor below 0) or caused by the player themself are not counted
            // as takedowns.
            int takedowns = g.Events.Count(e => e.Type == GameEventType.PlayerEliminated && e.Actor >= 0 && e.Actor != e.Target);
            Assert.Equal(takedowns, g.Players.Sum(p => story.StatsOf(p.Id).Takedowns));
            Assert.Equal(g.Events.Count(e => e.Type == GameEventType.Fired), g.Players.Sum(p => story.StatsOf(p.Id).Shots));

            var awards = story.Awards();
            Assert.NotEmpty(awards);
            Assert.InRange(awards.Count, 1, MatchStory.MaxAwards);
            // As many distinct players as awards: no player holds two.
            Assert.Equal(awards.Count, awards.Select(a => a.Player).Distinct().Count());
            // Each award's Value is the score Score gives for that kind and player.
            Assert.All(awards, a => Assert.Equal(story.Score(a.Kind, a.Player), a.Value));
            // ToughHide never names a fallen player.
            Assert.All(awards.Where(a => a.Kind == MatchStory.AwardKind.ToughHide), a => Assert.True(g.Players[a.Player].IsAlive));
        }
    }
}
