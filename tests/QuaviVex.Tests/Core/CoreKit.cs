using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuaviVex.Core;
using QuaviVex.Core.Simulation;

namespace QuaviVex.Tests.Core
{
    /// <summary>Shared helpers for the Core tests: Game's internal test seams, reached by reflection
    /// (Core does not expose its internals to this assembly), and a finished bot game.</summary>
    internal static class CoreKit
    {
        /// <summary>Calls one of Game's internal Test* seams (TestStart, TestSetSpin, TestEquip…).</summary>
        public static object Seam(this Game game, string name, params object[] args)
        {
            var m = typeof(Game).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? throw new MissingMethodException(nameof(Game), name);
            try { return m.Invoke(game, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>A game rigged to known roles and characters, playing from the Marshal's first turn.</summary>
        public static Game Rigged(Role[] roles, params string[] characters)
        {
            var game = Game.Create(roles.Select((_, i) => "P" + i).ToList(), 11);
            game.Seam("TestSetRoles", (object)roles);
            game.Seam("TestStart", (object)characters);
            return game;
        }

        public static readonly Role[] FiveRoles = { Role.Marshal, Role.Ranger, Role.Bandit, Role.Bandit, Role.Drifter };

        /// <summary>A whole bot game run by Core's own loop; returns the result and the finished game.</summary>
        public static (MatchResult Result, Game Game) BotGame(int players, int seed, GameConfig config = null)
        {
            Game finished = null;
            var r = MatchRunner.Play(players, seed, BalanceReport.DefaultBot, config, finished: g => finished = g);
            return (r, finished);
        }
    }
}
