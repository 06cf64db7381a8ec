using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaviVex.Core;

/// <summary>
/// One player's voice setup: the room the microphone is live in and every room
/// the player hears.
/// </summary>
public sealed class VoicePlan
{
    /// <summary>Where this player's microphone is live; null = no microphone.</summary>
    public VoiceRoom? Speak { get; }
    /// <summary>Every room this player hears, the speaking room included.</summary>
    public IReadOnlyList<VoiceRoom> Hear { get; }

    /// <summary>Voice off for this player – nothing to connect.</summary>
    public bool IsOff => Hear.Count == 0;

    /// <summary>Builds a plan from what the player can speak in and which rooms reach him.</summary>
    public VoicePlan(VoiceRoom? speak, params VoiceRoom[] alsoHear)
    {
        // The speaking room goes in first and duplicates are dropped, so a room is never listed
        // twice and Speak, when set, is Hear[0].
        var hear = new List<VoiceRoom>();
        if (speak is { } s) hear.Add(s);
        foreach (var r in alsoHear) if (!hear.Contains(r)) hear.Add(r);
        Speak = speak;
        Hear = hear;
    }

    /// <summary>
    /// False for every room when Speak is null.
    /// </summary>
    public bool CanSpeakIn(VoiceRoom room) => Speak == room;
    public bool CanHear(VoiceRoom room) => Hear.Contains(room);
    public override string ToString() => IsOff ? "off"
        : "speak " + (Speak?.ToString() ?? "-") + ", hear " + string.Join("+", Hear);

    /// <summary>No microphone and nothing heard.</summary>
    public static readonly VoicePlan Off = new(null);
}

/// <summary>
/// Who hears whom – pure rules. The fallen speak in their own room and still hear the table.
/// </summary>
public static class VoiceRules
{
    /// <summary>Microphone and headphone rooms; <paramref name="voiceOn"/> is this player's
    /// voice switch (off = no microphone, nothing heard).</summary>
    public static VoicePlan For(Game game, int playerId, bool voiceOn = true)
    {
        // A missing game or an out-of-range seat is handled as an unseated player.
        if (game == null || playerId < 0 || playerId >= game.Players.Count)
            return For(voiceOn, seated: false);
        var me = game.Players[playerId];
        return For(voiceOn, seated: true, game.Phase == Phase.GameOver, game.IsHighNoon,
                   me.IsAlive, me.RisePending, me.SawRoles);
    }

    /// <inheritdoc cref="For(Game,int,bool)"/>
    public static VoicePlan For(bool voiceOn, bool seated, bool gameOver = false,
                                bool highNoon = false, bool alive = true,
                                bool risePending = false, bool sawRoles = false)
    {
        // The voice switch is checked first and overrides every other state.
        if (!voiceOn) return VoicePlan.Off; // voice switched off: nothing to connect
        // Everyone goes to the lobby after game over, dead or alive, as does anyone without a
        // seat.
        if (!seated || gameOver) return new VoicePlan(VoiceRoom.Saloon);
        // The living hear only the table.
        if (alive) return new VoicePlan(VoiceRoom.Table);
        VoiceRoom room;
        // Precedence matters: RisePending beats High Noon, and High Noon beats sawRoles.
        if (risePending) room = VoiceRoom.BootHill;      // not risen up yet: stays in Boot Hill
        else if (highNoon) room = VoiceRoom.Graveyard;   // High Noon: all the fallen together
        else room = sawRoles ? VoiceRoom.Curtain : VoiceRoom.BootHill;
        // The fallen always hear the table too.
        return new VoicePlan(room, VoiceRoom.Table);
    }

    /// <summary>Display name of a room.</summary>
    public static string RoomName(VoiceRoom room) => room switch
    {
        VoiceRoom.Table => "At the table",
        VoiceRoom.BootHill => "Boot Hill",
        VoiceRoom.Curtain => "Behind the curtain",
        VoiceRoom.Graveyard => "All the fallen",
        _ => "Saloon",
    };

    /// <summary>Who hears you in that room – one line for the channel tooltip.</summary>
    public static string WhoHearsYou(VoiceRoom room) => room switch
    {
        VoiceRoom.Table => "Everyone at the table hears you – the fallen too.",
        VoiceRoom.BootHill => "The living can't hear you – only the fallen who haven't looked at the roles.",
        VoiceRoom.Curtain => "Only the ghosts who looked at the roles can hear you.",
        VoiceRoom.Graveyard => "The living can't hear you – only the fallen.",
        _ => "Everyone hears you.",
    };

    /// <summary>All rooms heard by at least one player of the game.</summary>
    public static IEnumerable<VoiceRoom> RoomsInUse(Game game, bool voiceOn = true)
        => game.Players.SelectMany(p => For(game, p.Id, voiceOn).Hear).Distinct();
}
