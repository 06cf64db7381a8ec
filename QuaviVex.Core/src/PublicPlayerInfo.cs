using System.Collections.Generic;
using System.Linq;

namespace QuaviVex.Core;

/// <summary>
/// What the engine tells a client about one player. <see cref="Role"/> is null unless
/// the role is revealed to the viewer; <see cref="Ammo"/> is -1 when it is hidden.
/// </summary>
public sealed class PublicPlayerInfo : ISeatInfo
{
    /// <summary>Seat number at the table.</summary>
    public int Id { get; internal set; }
    /// <summary>Display name.</summary>
    public string Name { get; internal set; }
    /// <summary>Which character this player was dealt.</summary>
    public CharacterDef Character { get; internal set; }
    /// <summary>Current life points.</summary>
    public int Life { get; internal set; }
    /// <summary>Maximum life points.</summary>
    public int MaxLife { get; internal set; }
    /// <summary>How many cards this player is holding (public – only the contents are secret).</summary>
    public int HandCount { get; internal set; }
    /// <summary>False for players already out of the match.</summary>
    public bool IsAlive { get; internal set; }
    /// <summary>Shots fired this turn.</summary>
    public int ShotsThisTurn { get; internal set; }
    /// <summary>Extra shots available.</summary>
    public int BonusShots { get; internal set; }
    /// <summary>Bullets left. -1 = unknown to this viewer.</summary>
    public int Ammo { get; internal set; }
    /// <summary>Whether this viewer knows the ammo count.</summary>
    public bool AmmoKnown => Ammo >= 0;
    /// <summary>Whether the player is drunk.</summary>
    public bool Drunk { get; internal set; }
    /// <summary>Rounds of cover left.</summary>
    public int CoverLeft { get; internal set; }
    /// <summary>The cards the player has in play in front of them.</summary>
    public IReadOnlyList<CardInstance> Equipment { get; internal set; }
    /// <summary>The secret role; null when it is not revealed to this viewer.</summary>
    public Role? Role { get; internal set; }
    /// <summary>
    /// These four flags are copied unchanged for every viewer. RisePending also blocks every ghost
    /// act in GhostCan.
    /// </summary>
    public bool Revived { get; internal set; }
    public bool Risen { get; internal set; }
    public bool RisePending { get; internal set; }
    public bool Chilled { get; internal set; }
    /// <summary>Bit set of the ghost acts already used.</summary>
    public int GhostUsed { get; internal set; }

    /// <summary>Whether this dead player may still use this ghost act. Always false while alive.</summary>
    public bool GhostCan(GhostAct act)
        => !IsAlive && !RisePending && (GhostUsed & (1 << (int)act)) == 0;

    /// <summary>Whether this dead player has already looked at the roles.</summary>
    public bool SawRoles => (GhostUsed & 8) != 0;

    /// <summary>Seat of the player who bribed this one, -1 for none.</summary>
    public int BribedBy { get; internal set; } = -1;
    /// <summary>Seat of the player who eliminated this one, -1 for none.</summary>
    public int KilledBy { get; internal set; } = -1;

    /// <summary>
    /// Properties keep their initial values here: BribedBy and KilledBy are -1, and Ammo is 0, so
    /// AmmoKnown reads as true.
    /// </summary>
    internal PublicPlayerInfo() { }

    /// <summary>
    /// Builds one viewer's copy of a player. Only Ammo and Role depend on the viewer, and
    /// revealAmmo defaults to true, so a caller that omits it shows the ammo.
    /// </summary>
    internal PublicPlayerInfo(PlayerState p, bool revealRole, bool revealAmmo = true)
    {
        Id = p.Id;
        Name = p.Name;
        Character = p.Character;
        Life = p.Life;
        MaxLife = p.MaxLife;
        // Taken from VisibleHandCount, not from the hand itself.
        HandCount = p.VisibleHandCount;
        IsAlive = p.IsAlive;
        ShotsThisTurn = p.ShotsThisTurn;
        BonusShots = p.BonusShots;
        // -1 marks hidden ammo; AmmoKnown treats any value of 0 or more as known.
        Ammo = revealAmmo ? p.Ammo : -1;
        Drunk = p.Drunk;
        CoverLeft = p.CoverLeft;
        BribedBy = p.BribedBy;
        // ToList copies the list itself, so later changes to the player's equipment don't show in
        // a view already built; the CardInstance items themselves are not copied.
        Equipment = p.Equipment.ToList();
        Role = revealRole ? p.Role : null;
        Revived = p.Revived;
        Risen = p.Risen;
        RisePending = p.RisePending;
        Chilled = p.Chilled;
        KilledBy = p.KilledBy;
        GhostUsed = p.GhostUsed;
    }
}
