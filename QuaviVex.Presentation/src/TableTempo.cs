using UnityEngine;

namespace QuaviVex.Presentation
{
  /// <summary>
  /// The one laid-back-versus-brisk dial behind the caption pause and the bot pause. Five named
  /// steps, saved on this device, read from wherever the pause is decided.
  /// </summary>
  public static class TableTempo
  {
    public const string Key = "dc.tempo";
    public const int Levels = 5;
    public const int DefaultLevel = 1;               // Relaxed
    private static readonly string[] names = { "First game", "Relaxed", "Normal", "Brisk", "Veterans" };
    /// <summary>
    /// Indexed by level: each table needs Levels entries, in the order of names.
    /// </summary>
    private static readonly float[] captionSeconds = { 2.6f, 2f, 1.5f, 0.9f, 0.4f };
    private static readonly float[] botDelays = { 1.6f, 1.2f, 0.9f, 0.55f, 0.25f };

    public static int Clamp(int level) => Mathf.Clamp(level, 0, Levels - 1);
    public static string Name(int level) => names[Clamp(level)];
    public static float CaptionSeconds(int level) => captionSeconds[Clamp(level)];
    public static float BotDelay(int level) => botDelays[Clamp(level)];

    public static int Saved
    {
      // Clamped on read too, so a stray saved value never indexes past the tables; DefaultLevel
      // when nothing is saved.
      get => Clamp(PlayerPrefs.GetInt(Key, DefaultLevel));
      // PlayerPrefs writes to disk on quit or on PlayerPrefs.Save.
      set => PlayerPrefs.SetInt(Key, Clamp(value));
    }

    public static int CaptionsWaiting { get; set; }
  }
}
