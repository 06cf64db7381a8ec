/*
 * Plays many bot matches per scenario and condenses them into win shares by role, per-character
 * games and wins, card counts and averages, then renders one or more scenarios as markdown. The
 * path is Run, which plays the matches and collects a MatchResult for each, then
 * BalanceSummary.From, which folds them into one summary. ToMarkdown comes last and merges the
 * character and card figures across every summary it is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using QuaviVex.Core.Bots;

namespace QuaviVex.Core.Simulation;

/// <summary>Aggregated result of many matches of one scenario.</summary>
public sealed class BalanceSummary
{
    public int Games;
    public int Players;
    public readonly Dictionary<Role, int> Wins = new Dictionary<Role, int>();
    public readonly Dictionary<string, int> CardsPlayed = new Dictionary<string, int>();
    public readonly Dictionary<string, (int Games, int Wins)> CharacterWins =
        new Dictionary<string, (int, int)>();

    public double AvgTurns;
    public double AvgEliminations;
    public double TimeoutShare;
    public int RejectedCommands;
    public string FirstRejection;

    /// <summary>
    /// Yields 0 when there are no games or the role never won; e.g. 30 wins in 120 games gives
    /// 0.25.
    /// </summary>
    public double WinShare(Role r) => Games == 0 ? 0
        : (Wins.TryGetValue(r, out int w) ? (double)w / Games : 0);

    public static BalanceSummary From(IReadOnlyList<MatchResult> results)
    {
        // Players is read from the first result only. An empty list returns early with all
        // averages left at 0, because Average would throw on an empty sequence.
        var s = new BalanceSummary { Games = results.Count, Players = results.Count > 0 ? results[0].Players : 0 };
        if (results.Count == 0) return s;
        foreach (var r in results)
        {
            // For a role not yet seen, TryGetValue leaves w at 0, so its first win stores 1.
            s.Wins.TryGetValue(r.Winner, out int w); s.Wins[r.Winner] = w + 1;
            foreach (var kv in r.CardsPlayed)
            {
                s.CardsPlayed.TryGetValue(kv.Key, out int c);
                s.CardsPlayed[kv.Key] = c + kv.Value;
            }
            for (int i = 0; i < r.Characters.Length; i++)
            {
                string ch = r.Characters[i];
                // Null entries in a seat's character slot are skipped and count toward no
                // character.
                if (ch == null) continue;
                s.CharacterWins.TryGetValue(ch, out var t);
                // A new character starts from the default tuple (0, 0). A win is counted when this
                // seat index is among the WinnerIds.
                s.CharacterWins[ch] = (t.Games + 1, t.Wins + (r.WinnerIds.Contains(i) ? 1 : 0));
            }
            // Keeps the first rejection message in result order; later ones are dropped.
            if (s.FirstRejection == null) s.FirstRejection = r.FirstRejection;
        }
        s.AvgTurns = results.Average(r => r.Turns);
        s.AvgEliminations = results.Average(r => r.Eliminations);
        // The fraction of matches that hit the limit; e.g. 3 of 40 gives 0.075.
        s.TimeoutShare = results.Count(r => r.TimedOut) / (double)results.Count;
        s.RejectedCommands = results.Sum(r => r.RejectedCommands);
        return s;
    }
}

/// <summary>Many matches, one table of numbers – uses the real engine and the real bots.</summary>
public static class BalanceReport
{
    /// <summary>The default bot per seat: a distinct seed per game and seat, the personality
    /// rotated by seed and seat.</summary>
    public static IBot DefaultBot(int playerId, int seed)
    {
        var all = SmartBot.Personality.All;
        // The double modulo keeps the index non-negative even if seed + playerId is negative; e.g.
        // -3 with 4 personalities gives (-3 + 4) % 4 = 1. For seed 5 and seat 2 the bot seed is
        // 485 + 26 + 1 = 512.
        return new SmartBot(seed * 97 + playerId * 13 + 1, all[((seed + playerId) % all.Length + all.Length) % all.Length]);
    }

    public static BalanceSummary Run(int players, int games,
        GameConfig config = null, IReadOnlyList<CardDef> catalog = null,
        Func<int, int, IBot> botFactory = null, int firstSeed = 1)
    {
        botFactory = botFactory ?? DefaultBot;
        var results = new List<MatchResult>(games);
        // Game i uses seed firstSeed + i.
        for (int i = 0; i < games; i++)
            results.Add(MatchRunner.Play(players, firstSeed + i, botFactory, config, catalog, 50000, null));
        return BalanceSummary.From(results);
    }

    /// <summary>Table over several scenarios (e.g. 2, 4, 8 players) as markdown.</summary>
    public static string ToMarkdown(IReadOnlyList<BalanceSummary> summaries, string title)
    {
        var inv = CultureInfo.InvariantCulture;
        // Invariant culture keeps a decimal point regardless of locale; e.g. 0.253 becomes "25.3
        // %".
        string Pct(double v) => (v * 100).ToString("0.0", inv) + " %";
        var sb = new StringBuilder();
        sb.AppendLine("# " + title).AppendLine();
        sb.AppendLine("| Players | Games | Marshal+Rangers | Bandits | Drifter | Turns | Eliminations | Time limit | Bot errors |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|---|");
        foreach (var s in summaries)
            sb.AppendLine($"| {s.Players} | {s.Games} | {Pct(s.WinShare(Role.Marshal))} | {Pct(s.WinShare(Role.Bandit))} | "
                + $"{Pct(s.WinShare(Role.Drifter))} | {s.AvgTurns.ToString("0.0", inv)} | {s.AvgEliminations.ToString("0.00", inv)} | "
                + $"{Pct(s.TimeoutShare)} | {s.RejectedCommands} |");

        // Character table: wins of the player with the character
        var totals = summaries.SelectMany(x => x.CharacterWins)
                              .GroupBy(kv => kv.Key)
                              .Select(g => (Id: g.Key, Games: g.Sum(x => x.Value.Games), Wins: g.Sum(x => x.Value.Wins)))
                              .OrderByDescending(x => (double)x.Wins / Math.Max(1, x.Games));
        sb.AppendLine().AppendLine("## Characters (wins of the player with the character)").AppendLine();
        sb.AppendLine("| Character | Games | Wins |").AppendLine("|---|---|---|");
        // Rows arrive sorted by win rate, highest first. Math.Max(1, Games) guards against
        // division by zero.
        foreach (var t in totals)
        {
            var def = CharacterCatalog.ById(t.Id);
            // Falls back to the raw id when the catalog lookup returns null.
            sb.AppendLine($"| {def?.Name ?? t.Id} | {t.Games} | {Pct((double)t.Wins / Math.Max(1, t.Games))} |");
        }

        // Card usage total across all scenarios
        sb.AppendLine().AppendLine("## Cards played").AppendLine();
        // Card ids come from every scenario, sorted. A scenario without the card adds 0 to its
        // total.
        foreach (var id in summaries.SelectMany(s => s.CardsPlayed.Keys).Distinct().OrderBy(k => k))
            sb.AppendLine($"- {id}: {summaries.Sum(s => s.CardsPlayed.TryGetValue(id, out int c) ? c : 0)}");

        return sb.ToString();
    }
}
