/*
 * Plays one simulated match from a seed to game over with bot seats, then turns the game's event
 * log into a MatchResult. Play loops step by step: in character selection every seat owing a pick
 * acts; in play, shopping, haunting and reactions are triggered by events newer than two saved
 * event counts, and otherwise the acting player's seat acts. Summarize tallies event types, and
 * when exactly two players stood at the first high noon, Play adds head-to-head figures for them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BotSeat = QuaviVex.Core.Bots.BotSeat;
using IBot = QuaviVex.Core.Bots.IBot;

namespace QuaviVex.Core.Simulation
{
    /// <summary>Runs a whole match out and totals up what happened.</summary>
    public static class MatchRunner
    {
        /// <summary><paramref name="finished"/> gets the game itself for the caller that wants
        /// to inspect it beyond what the result totals.</summary>
        public static MatchResult Play(int players, int seed, Func<int, int, IBot> botFactory, GameConfig config = null,
            IReadOnlyList<CardDef> catalog = null, int maxSteps = 50000, Action<Game> finished = null)
        {
            var names = Enumerable.Range(0, players).Select(i => "Bot" + i).ToList();
            var game = Game.Create(names, seed, config, catalog);
            // The factory gets each player index and the match seed, and seat i wraps player i's
            // bot, so seats can be indexed by player id as seats[actor] does.
            var seats = Enumerable.Range(0, players).Select(i => new BotSeat(i, botFactory(i, seed))).ToArray();
            var steps = 0;
            // Both cursors hold a past game.Events.Count and are passed to TurnSince and
            // FiddleSince as the point to look from.
            var reactTo = 0;
            var shopSeen = 0;
            (int Id, int Life, int Ammo)[] noon = null;
            while (game.Phase != Phase.GameOver)
            {
                // Every loop pass counts, including selection and reaction passes, so a game that
                // never ends throws here after maxSteps passes.
                if (++steps > maxSteps) throw new InvalidOperationException($"Game did not finish (players {players}, seed {seed}, phase {game.Phase}).");
                if (game.Phase == Phase.CharacterSelection)
                {
                    // In character selection every seat that still owes a pick acts in the same
                    // step. The continue skips shopping, reactions and the single acting player.
                    foreach (var s in seats) if (s.NeedsToAct(game)) s.Act(game);
                    continue;
                }
                if (game.Phase == Phase.Playing && BotSeat.TurnSince(game, shopSeen))
                {
                    // The cursor is saved before Shop and Haunt, so events they add lie after it
                    // and the next TurnSince check can see them.
                    shopSeen = game.Events.Count;
                    BotSeat.Shop(game, seats);
                    BotSeat.Haunt(game, seats);
                }
                if (game.Phase == Phase.Playing && BotSeat.FiddleSince(game, reactTo))
                {
                    reactTo = game.Events.Count;
                    // A true result ends this pass, so the acting player does not act until phases
                    // are checked again.
                    if (BotSeat.React(game, seats)) continue;
                }
                var actor = game.ActingPlayer;
                // A seat with no move is an error rather than a skipped step.
                if (!seats[actor].Act(game))
                    throw new InvalidOperationException($"Bot {actor} had nothing to do in phase {game.Phase} (seed {seed}).");
                // The first high noon: who was still standing, with what.
                if (noon == null && game.IsHighNoon)
                    noon = game.Players.Where(p => p.IsAlive).Select(p => (p.Id, p.Life, p.Ammo)).ToArray();
            }
            var result = Summarize(game, seed, seats);
            if (noon != null && noon.Length == 2)
            {
                // Take with -1 yields nothing, so with no HighNoon event every pre-noon kill count
                // is 0.
                var noonAt = game.Events.ToList().FindIndex(e => e.Type == GameEventType.HighNoon);
                // Eliminations where the player is both actor and target are not counted as kills.
                int KillsBefore(int id) => game.Events.Take(noonAt).Count(e => e.Type == GameEventType.PlayerEliminated && e.Actor == id && e.Target != id);
                result.NoonA = noon[0].Id;
                result.NoonB = noon[1].Id;
                result.NoonLivesA = noon[0].Life;
                result.NoonLivesB = noon[1].Life;
                result.NoonAmmoA = noon[0].Ammo;
                result.NoonAmmoB = noon[1].Ammo;
                result.NoonKillsA = KillsBefore(noon[0].Id);
                result.NoonKillsB = KillsBefore(noon[1].Id);
                // Damage is read from the finished game and is not cut at noonAt like the kill
                // counts.
                result.NoonDamageA = game.DamageDealt(result.NoonA);
                result.NoonDamageB = game.DamageDealt(result.NoonB);
                // Ids index game.Players; A wins if still alive at the end, else B if alive, else
                // -1.
                result.NoonWinner = game.Players[result.NoonA].IsAlive ? result.NoonA : game.Players[result.NoonB].IsAlive ? result.NoonB : -1;
                // Draw results are counted over the whole match, not just after noon.
                result.NoonDraws = game.Events.Count(e => e.Type == GameEventType.DrawResult);
            }
            finished?.Invoke(game);
            return result;
        }

        private static MatchResult Summarize(Game game, int seed, BotSeat[] seats)
        {
            var result = new MatchResult
            {
                Players = game.Players.Count,
                Seed = seed,
                Winner = game.Result.WinningRole,
                Reason = game.Result.Reason,
                WinnerIds = game.Result.WinnerIds,
                Roles = game.Players.Select(p => p.Role).ToArray(),
                Characters = game.Players.Select(p => p.Character?.Id).ToArray(),
                RejectedCommands = seats.Sum(s => s.RejectedCommands),
                FirstRejection = seats.Select(s => s.LastRejection).FirstOrDefault(x => x != null),
                Turns = game.Turn,
                TimedOut = game.Turn > game.Config.MaxTurns,
            };
            foreach (var e in game.Events)
            {
                switch (e.Type)
                {
                    case GameEventType.PlayerEliminated:
                        result.Eliminations++;
                        break;
                    case GameEventType.MarketBought:
                        result.MarketBuys++;
                        break;
                    case GameEventType.Revived:
                        result.Revivals++;
                        break;
                    case GameEventType.GhostActed:
                        // Amount carries the ghost act; seeing roles is not counted as a haunt.
                        if (e.Amount != (int)GhostAct.SeeRoles) result.Haunts++;
                        break;
                    case GameEventType.CardPlayed:
                        Count(result.CardsPlayed, e.Card.Def.Id);
                        break;
                    case GameEventType.Fired:
                        result.Shots++;
                        break;
                    case GameEventType.CardEquipped:
                        // Equipped cards go into the same per-card tally as played cards.
                        Count(result.CardsPlayed, e.Card.Def.Id);
                        break;
                    case GameEventType.Responded:
                        if (e.Card?.Def.Effect == CardEffect.Dodge) result.Dodges++;
                        // One response can count both as a dodge and as a bribe answer.
                        if (e.Text == "accept" || e.Text == "decline") result.BribeAnswers++;
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// A missing key starts at 0, so the first "x" stores 1 and the second stores 2.
        /// </summary>
        private static void Count(Dictionary<string, int> map, string key) => map[key] = (map.TryGetValue(key, out var n) ? n : 0) + 1;
    }
}
