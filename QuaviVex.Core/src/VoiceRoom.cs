/*
 * Byte-backed voice chat rooms numbered 0–4; Saloon, at 0, is the default.
 */
namespace QuaviVex.Core;

/// <summary>Voice chat rooms.</summary>
public enum VoiceRoom : byte
{
    Saloon = 0,
    Table = 1,
    BootHill = 2,
    Curtain = 3,
    Graveyard = 4,
}
