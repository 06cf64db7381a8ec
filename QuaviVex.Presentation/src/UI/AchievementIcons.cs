/*
 * Achievement textures are loaded from Resources by file name and kept in a static cache for the
 * rest of the session. For works out which file name an achievement needs, and Set puts the result
 * on an element's background.
 */
using System.Collections.Generic;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>Achievement icons from Resources/Achievements, cached: an unearned one shows
    /// its locked art, a hidden one the shared hidden icon.</summary>
    internal static class AchievementIcons
    {
        static readonly Dictionary<string, Texture2D> cache = new();

        static Texture2D Load(string name)
        {
            // A cached entry that compares equal to null is loaded again. Under Unity's equality a
            // destroyed texture counts as null, as does a failed load, so a missing file is
            // retried on every call.
            if (!cache.TryGetValue(name, out var texture) || texture == null)
                cache[name] = texture = Resources.Load<Texture2D>("Achievements/" + name);
            return texture;
        }

        public static Texture2D For(AchievementDef a, bool earned)
        {
            // With IconId "x", an earned achievement loads "x" and an unearned visible one loads
            // "x_locked"; only an unearned hidden one reaches the shared icon.
            if (earned || !a.Hidden) return Load(a.IconId + (earned ? "" : "_locked"));
            return Load("ach_hidden");
        }

        public static void Set(VisualElement e, AchievementDef a, bool earned)
        {
            var texture = For(a, earned);
            // A missing texture clears the background rather than leaving the previous icon on a
            // reused element.
            e.style.backgroundImage = texture != null ? new StyleBackground(texture) : StyleKeyword.None;
        }
    }
}
