using System.Collections.Generic;

namespace QuaviVex.Core.Simulation;

/// <summary>Result of one bot match: winner, duration, card statistics.</summary>
public sealed class MatchResult
{
    public int Players;
    public int Seed;
    /// <summary>
    /// A single role, while WinnerIds lists every winning seat.
    /// </summary>
    public Role Winner;
    public string Reason;
    /// <summary>Everyone who won – all players of the winning side.</summary>
    public IReadOnlyList<int> WinnerIds;
    /// <summary>Roles per seat – lets scenarios be evaluated per player, not just factions.</summary>
    public Role[] Roles;
    /// <summary>Character ID per seat.</summary>
    public string[] Characters;
    public int Turns;
    public int Eliminations;
    public int Shots;
    public int Dodges;
    /// <summary>How often an answer was rejected – healthy bots stay at 0.</summary>
    public int RejectedCommands;
    /// <summary>
    /// The summary reports only the first non-null value across all results.
    /// </summary>
    public string FirstRejection;
    public bool TimedOut;
    /// <summary>
    /// Starts empty, so the summary can walk it without a null check.
    /// </summary>
    public Dictionary<string, int> CardsPlayed = new Dictionary<string, int>();
    /// <summary>How many market buys were made.</summary>
    public int MarketBuys;
    /// <summary>How many revivals happened.</summary>
    public int Revivals;
    /// <summary>How many hauntings happened.</summary>
    public int Haunts;
    /// <summary>How many bribe answers were given.</summary>
    public int BribeAnswers;
    /// <summary>High Noon: result values of side A and side B, -1 when not set.</summary>
    public int NoonA = -1, NoonB = -1;
    /// <summary>High Noon: the side that won, -1 none.</summary>
    public int NoonWinner = -1;
    /// <summary>High Noon statistics per side.</summary>
    public int NoonLivesA, NoonLivesB;
    /// <summary>
    /// These use the same A/B side split as NoonA and NoonB.
    /// </summary>
    public int NoonKillsA, NoonKillsB;
    public int NoonAmmoA, NoonAmmoB;
    public int NoonDraws;
    public int NoonDamageA, NoonDamageB;
}
