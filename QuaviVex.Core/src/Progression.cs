using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviVex.Core;

/// <summary>One rank tier: from this level on, this name, and its motto in-character.</summary>
public sealed class RankTier
{
    /// <summary>Tier order from the bottom</summary>
    public int Index { get; }
    /// <summary>From this level on</summary>
    public int MinLevel { get; }
    /// <summary>Display name</summary>
    public string Name { get; }
    /// <summary>In-character slogan</summary>
    public string Motto { get; }
    /// <summary>Creates a rank tier.</summary>
    public RankTier(int index, int minLevel, string name, string motto)
    {
        Index = index; MinLevel = minLevel; Name = name; Motto = motto;
    }
    /// <summary>Badge id for this rank.</summary>
    public string IconId => "rank_" + Index.ToString("00");
}

/// <summary>
/// What happened to this player in one match – the client fills this in and asks
/// <see cref="Progression"/> what it is worth in XP.
/// </summary>
public sealed class MatchSummary
{
    /// <summary>The player's side won.</summary>
    public bool Won;
    /// <summary>Still standing when the match ended.</summary>
    public bool Survived;
    /// <summary>Players this player eliminated.</summary>
    public int Takedowns;
    /// <summary>Turns taken at the table.</summary>
    public int TurnsPlayed;
    /// <summary>Won at High Noon.</summary>
    public bool WonHighNoon;
    /// <summary>Online table (no bot-table cut).</summary>
    public bool Online;
    /// <summary>First win of the day.</summary>
    public bool FirstWinOfDay;
    /// <summary>The character played.</summary>
    public string CharacterId;
    /// <summary>Secret role at the end, null when it is unknown.</summary>
    public Role? Role;
    /// <summary>Every player for themselves: XP by placement.</summary>
    public bool FreeForAll;
    /// <summary>Finishing place: 1 = first, n = last.</summary>
    public int Placement;
    /// <summary>Players at the table.</summary>
    public int TablePlayers;
    /// <summary>Boot Hill: correct calls of the next to fall.</summary>
    public int BootHillCalls;
    /// <summary>Boot Hill: XP for calling the winning side.</summary>
    public int BootHillSideXp;
    /// <summary>IDs of achievements unlocked in this match (names in the UI)</summary>
    public IReadOnlyCollection<string> Achievements;
}

/// <summary>One line on the XP slip.</summary>
public readonly struct XpLine
{
    /// <summary>Headline of the line</summary>
    public readonly string Label;
    /// <summary>Experience points earned</summary>
    public readonly int Xp;
    public XpLine(string label, int xp) { Label = label; Xp = xp; }
}

/// <summary>
/// The progression rules. Level n→n+1 costs 350 + 25·(n−1) + 0.6·(n−1)² XP.
/// </summary>
public static class Progression
{
    /// <summary>Level cap of the ladder.</summary>
    public const int MaxLevel = 100;

    /// <summary>Rank tiers from the bottom; each applies from its MinLevel on.</summary>
    public static readonly IReadOnlyList<RankTier> Tiers = new[]
    {
        new RankTier( 0,   1, "Greenhorn",       "Fresh off the stagecoach."),
        new RankTier( 1,  10, "Cowpoke",         "Knows which end of the gun goes pow."),
        new RankTier( 2,  20, "Wrangler",        "Rounds up trouble before breakfast."),
        new RankTier( 3,  30, "Trailblazer",     "Rides where the maps run out."),
        new RankTier( 4,  40, "Sharpshooter",    "Never misses a tin can – or a cheat."),
        new RankTier( 5,  50, "Bounty Hunter",   "Every face on the poster has a price."),
        new RankTier( 6,  60, "Desperado",       "Nothing left to lose but the next hand."),
        new RankTier( 7,  70, "Quickdraw",       "Holstered or not, already too late."),
        new RankTier( 8,  80, "Gunslinger",      "Saloon doors go quiet when he walks in."),
        new RankTier( 9,  90, "Legend of the West","They tell stories about this one."),
        new RankTier(10, 100, "Living Legend",   "The last one standing in QuaviVex."),
    };

    /// <summary>XP needed to climb from this level to the next.</summary>
    public static int XpToNext(int level)
    {
        if (level >= MaxLevel) return 0;
        // Levels below 1 cost the same as level 1. Examples: level 1 costs 350, level 2 costs
        // 375.6 rounded to 376, and level 11 costs 350 + 250 + 60 = 660.
        int k = Math.Max(0, level - 1);
        return (int)Math.Round(350 + 25.0 * k + 0.6 * k * k);
    }

    /// <summary>XP a player at this level has behind them in total.</summary>
    public static int TotalXpFor(int level)
    {
        int total = 0;
        // Adds the steps from level 1 up to level−1, with the level capped at MaxLevel. Level 1 or
        // below gives 0, and level 3 gives 350 + 376 = 726.
        for (int l = 1; l < Math.Min(level, MaxLevel + 1); l++) total += XpToNext(l);
        return total;
    }

    /// <summary>Level reached with this much XP in total.</summary>
    public static int LevelFor(long totalXp)
    {
        int level = 1;
        long left = Math.Max(0L, totalXp);
        // Negative XP counts as 0. At most 99 steps are taken, and exactly 726 XP lands on level
        // 3.
        while (level < MaxLevel && left >= XpToNext(level)) { left -= XpToNext(level); level++; }
        return level;
    }

    /// <summary>Progress within the current level: XP earned and the level's step.</summary>
    public static (int Current, int Needed) Progress(long totalXp)
    {
        int level = LevelFor(totalXp);
        // At the cap Needed is 0, so callers must not divide by it.
        if (level >= MaxLevel) return (0, 0);
        return ((int)(totalXp - TotalXpFor(level)), XpToNext(level));
    }

    /// <summary>The rank tier a level stands in.</summary>
    public static RankTier TierFor(int level)
    {
        RankTier t = Tiers[0];
        // Relies on Tiers being ordered by MinLevel; the last tier reached wins, and levels below
        // 1 fall back to Tiers[0].
        foreach (RankTier tier in Tiers) if (level >= tier.MinLevel) t = tier;
        return t;
    }

    /// <summary>
    /// The XP slip of one match: one line per reason, the client prints them.
    /// Offline matches get a final cut line for the bot table.
    /// </summary>
    public static List<XpLine> MatchXp(MatchSummary m)
    {
        var lines = new List<XpLine> { new("Played a match", 60) };
        // Turns pay 4 XP each and are capped at 15, so this line is worth at most 60.
        int turnXp = Math.Min(m.TurnsPlayed, 15);
        if (turnXp > 0) lines.Add(new($"Turns at the table ({turnXp})", turnXp * 4));
        // In free-for-all, placement XP takes the place of the win line. If there is only one
        // player or the placement is unset, a plain win still earns 100. Example: 2nd of 4 gives
        // 100·2/3 = 66.67, rounded to 67.
        if (m.FreeForAll && m.TablePlayers > 1 && m.Placement >= 1)
        {
            // placement XP: 100 for first place, 0 for last
            int placeXp = (int)Math.Round(100.0 * (m.TablePlayers - m.Placement)
                                          / (m.TablePlayers - 1));
            // A placement worse than TablePlayers makes placeXp negative, and no line is added for
            // it.
            if (placeXp > 0)
                lines.Add(new($"Finished {Ordinal(m.Placement)} of {m.TablePlayers}", placeXp));
        }
        else if (m.Won) lines.Add(new("Your side won", 100));
        if (m.Survived) lines.Add(new("Walked out alive", 30));
        // The label shows every takedown, but only the first 4 pay, for at most 100 XP.
        if (m.Takedowns > 0) lines.Add(new($"Takedowns ({m.Takedowns})", Math.Min(m.Takedowns, 4) * 25));
        if (m.WonHighNoon) lines.Add(new("Won at High Noon", 40));
        // Requires Won even in free-for-all, where the placement line replaces the win line.
        if (m.Won && m.FirstWinOfDay) lines.Add(new("First win of the day", 150));
        if (m.BootHillCalls > 0)
            lines.Add(new($"Boot Hill: called the next to fall ({m.BootHillCalls})", m.BootHillCalls * 15));
        if (m.BootHillSideXp > 0)
            lines.Add(new("Boot Hill: called the winning side", m.BootHillSideXp));
        if (!m.Online)
        {
            // Math.Round sends halves to the even neighbour. Example: 230 keeps 161 and cuts 69;
            // 15 gives 10.5, keeps 10 and cuts 5. The cut line comes last, so Sum over the slip
            // gives the net XP.
            int sum = 0; foreach (var l in lines) sum += l.Xp;    // total before the bot-table cut
            int cut = sum - (int)Math.Round(sum * 0.7);
            if (cut > 0) lines.Add(new("Bot table (70 %)", -cut));
        }
        return lines;
    }

    /// <summary>1st, 2nd, 3rd, 4th…</summary>
    public static string Ordinal(int n)
        => n + ((n % 100 >= 11 && n % 100 <= 13) ? "th"
            : (n % 10 == 1 ? "st" : n % 10 == 2 ? "nd" : n % 10 == 3 ? "rd" : "th"));

    /// <summary>Sum of a slip's lines</summary>
    public static int Sum(IEnumerable<XpLine> lines) { int t = 0; foreach (var l in lines) t += l.Xp; return t; }
}
