using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>A progress bar drawn out of two boxes – fill width in percent of the track width.</summary>
    internal sealed class XpBar
    {
        public readonly VisualElement Root;
        private readonly VisualElement fill;

        public XpBar(string extraClass = null)
        {
            Root = UiKit.Box("dc-xpbar");
            if (extraClass != null) Root.AddToClassList(extraClass);
            fill = UiKit.Box("dc-xpbar-fill");
            Root.Add(fill);
            // Neither box takes pointer events, so the bar never blocks what lies under it.
            Root.pickingMode = fill.pickingMode = PickingMode.Ignore;
        }

        /// <summary>
        /// Values outside 0–1 show as empty or full. 0.25 gives a 25% wide fill.
        /// </summary>
        public void Set(float fraction) => fill.style.width = Length.Percent(Mathf.Clamp01(fraction) * 100f);
    }
}
