using System;
using System.Collections.Generic;
using UnityEngine;

namespace QuaviVex.Presentation
{
    /// The sounds of the game. Repeating the same recording is what makes
    /// shooting sound fake, so every group answers with a recording other
    /// than the one it played last.
    ///
    /// Clips are found by folder under Resources, so a group with clips in its
    /// folder has the sound with no further wiring, and an empty group gives
    /// back the fallback.
    public static class SoundBank
    {
        public const string Gunshot = "gunshot";
        public const string Ricochet = "ricochet";
        public const string Hit = "hit";
        public const string Tick = "tick";
        public const string DryFire = "dryfire";
        public const string Cock = "cock";
        public const string Load = "load";
        public const string Explosion = "explosion";

        static readonly Dictionary<string, AudioClip[]> groups = new Dictionary<string, AudioClip[]>();
        static readonly Dictionary<string, int> last = new Dictionary<string, int>();

        static AudioClip[] Group(string name)
        {
            if (!groups.TryGetValue(name, out var clips) || clips == null)
            {
                clips = Resources.LoadAll<AudioClip>("Audio/" + name);
                // Sorted by name so an index kept in last names the same clip whatever order
                // LoadAll returns.
                Array.Sort(clips, (a, b) => string.CompareOrdinal(a.name, b.name));
                groups[name] = clips;
            }
            return clips;
        }

        public static bool Has(string group) => Group(group).Length > 0;
        public static int Count(string group) => Group(group).Length;

        /// A clip from the group, never the one the group played last time.
        public static AudioClip Pick(string group, AudioClip fallback = null)
        {
            var clips = Group(group);
            if (clips.Length == 0)
                return fallback;
            // A lone clip must repeat, and nothing is recorded for it.
            if (clips.Length == 1)
                return clips[0];
            // With no record yet previous is 0, so a group's first pick is never its first clip.
            last.TryGetValue(group, out var previous);
            // The int Range excludes its max, giving Length - 1 choices, and stepping over
            // previous skips it. With 4 clips and previous 2, the draws 0, 1, 2 become 0, 1, 3.
            var pick = UnityEngine.Random.Range(0, clips.Length - 1);
            if (pick >= previous)
                pick++;
            last[group] = pick;
            return clips[pick];
        }

        // The bank forgets both what it found and which clip a group played
        // last when the game starts anew.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            groups.Clear();
            last.Clear();
        }
    }
}
