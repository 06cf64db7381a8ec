/*
 * Supplies rank badges. For loads a tier's texture from Resources at "Ranks/" plus its IconId and
 * keeps it by tier index. Badge makes a badge element, and Set paints or clears any element's
 * background using For.
 */
using System.Collections.Generic;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    // Badges load lazily from Resources/Ranks and are cached per tier.
    internal static class RankIcons
    {
        private static readonly Dictionary<int, Texture2D> cache = new Dictionary<int, Texture2D>();

        /// <summary>The tier's badge, or null when none is found.</summary>
        public static Texture2D For(RankTier tier)
        {
            // A cached null is loaded again, so a missing badge is looked up on every call.
            if (!cache.TryGetValue(tier.Index, out Texture2D icon) || icon == null)
                cache[tier.Index] = icon = Resources.Load<Texture2D>("Ranks/" + tier.IconId);
            return icon;
        }

        public static VisualElement Badge(RankTier tier, string sizeClass)
        {
            VisualElement el = UiKit.Box("dc-rank-icon", sizeClass);
            el.pickingMode = PickingMode.Ignore;
            Set(el, tier);
            return el;
        }

        public static void Set(VisualElement e, RankTier tier)
        {
            Texture2D icon = For(tier);
            // No texture clears the background, so an older badge doesn't stay.
            e.style.backgroundImage = icon != null ? new StyleBackground(icon) : new StyleBackground(StyleKeyword.None);
        }
    }
}
