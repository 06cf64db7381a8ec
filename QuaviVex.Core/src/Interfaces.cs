using System.Collections.Generic;

namespace QuaviVex.Core;

/// <summary>
/// Read-only view of one seat — character, equipment and range-modifying state.
/// </summary>
public interface ISeatInfo
{
    int Id { get; }
    bool IsAlive { get; }
    CharacterDef Character { get; }
    /// <summary>
    /// Equipment is exposed as IReadOnlyList, so callers cannot add or remove items through this
    /// property.
    /// </summary>
    IReadOnlyList<CardInstance> Equipment { get; }
    int Ammo { get; }
    bool Drunk { get; }
    int BribedBy { get; }
    int BonusShots { get; }
}

/// <summary>Receives achievement unlocks and stat updates.</summary>
public interface IAchievementSink
{
    void Unlock(string achievementId);
    void SetStat(string stat, int value);
}
