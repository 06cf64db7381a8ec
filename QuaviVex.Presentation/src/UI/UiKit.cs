namespace QuaviVex.Presentation.UI
{
    using System;
    using System.Globalization;
    using QuaviVex.Core;
    using UnityEngine.UIElements;

    /// <summary>
    /// Small UI-Toolkit helpers shared by every HUD screen - (stat) labels, button builders, the
    /// duel pips and the label throttle. Nothing game-specific: data flows in as parameters.
    /// </summary>
    internal static class UiKit
    {
        /// <summary>
        /// With no classes it returns a bare element.
        /// </summary>
        public static VisualElement Box(params string[] classes)
        {
            VisualElement element = new VisualElement();
            foreach (string c in classes)
            {
                element.AddToClassList(c);
            }

            return element;
        }

        /// <summary>
        /// A full-screen layer that lets input pass straight through; only children that ask for
        /// picking themselves catch clicks.
        /// </summary>
        public static VisualElement Layer(string name)
        {
            VisualElement layer = Box("dc-layer");
            layer.name = name;
            layer.pickingMode = PickingMode.Ignore;
            return layer;
        }

        /// <summary>Thousands separators; InvariantCulture so digit-group dots do not land in the UI.</summary>
        public static string N(long value) => value.ToString("N0", CultureInfo.InvariantCulture);

        public static Label Text(string text, params string[] classes)
        {
            Label label = new Label(Loc.T(text, true));
            foreach (string c in classes)
            {
                label.AddToClassList(c);
            }

            return label;
        }

        public static Button Button(string text, Action onClick, params string[] classes)
        {
            Button button = new Button(onClick) { text = Loc.T(text, true) };
            button.AddToClassList("dc-button");
            foreach (string c in classes)
            {
                button.AddToClassList(c);
            }

            return button;
        }

        public static T With<T>(this T parent, params VisualElement[] children) where T : VisualElement
        {
            foreach (VisualElement c in children)
            {
                parent.Add(c);
            }

            return parent;
        }

        /// <summary>
        /// Display None removes the element from layout and hit-testing, not just from view.
        /// </summary>
        public static void Show(this VisualElement e, bool visible) => e.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

        /// <summary>Only re-assigns when the text actually changed (label rebuilds are measurable).</summary>
        public static void SetLabel(this TextElement l, string text)
        {
            // Compared after translation, so a text that translates the same is not reassigned.
            text = Loc.T(text, false);
            if (l.text != text)
            {
                l.text = text;
            }
        }

        /// <summary>
        /// An overlay that is painted over the whole screen but must not eat the mouse. Without
        /// this a single one of these stops every click behind it – the symptom "no interaction
        /// any more".
        /// </summary>
        public static void IgnorePicking(VisualElement e)
        {
            // Usually called on the root box of an overlay – so ALL children share this fate
            e.pickingMode = PickingMode.Ignore;
            // Only children present now are covered. Children added later keep their own picking
            // mode, so call this after the tree is built.
            foreach (VisualElement child in e.Children())
            {
                IgnorePicking(child);
            }
        }

        public static void SetPips(VisualElement row, int filled, int total, string kindClass)
        {
            // The row ends with exactly total pips; a total of 0 or less removes them all.
            while (row.childCount < total)
            {
                VisualElement pip = new VisualElement();
                pip.AddToClassList("dc-pip");
                // Only new pips get kindClass; existing ones keep the class they were made with.
                pip.AddToClassList(kindClass);
                pip.pickingMode = PickingMode.Ignore;  // no mouse interaction – and must not cover selectable elements
                row.Add(pip);
            }

            while (row.childCount > total)
            {
                row.RemoveAt(row.childCount - 1);
            }

            for (int i = 0; i < row.childCount; i++)
            {
                // filled 2 of total 5 lights the first two; filled above total lights all of them.
                row[i].EnableInClassList("dc-pip--on", i < filled);
            }
        }

        /// <summary>
        /// The role badge. The badge gets the class of its variant, and every other variant
        /// class is removed; a variant that is none of them shows no styling at all.
        /// </summary>
        public static void SetBadge(Label badge, string text, string variant)
        {
            SetLabel(badge, text);
            // Exact, case-sensitive match. Null or an unknown variant clears every variant class.
            foreach (string c in new[] { "Marshal", "Ranger", "Bandit", "Drifter", "Gunslinger", "Bounty", "Character", "hidden" })
            {
                badge.EnableInClassList("dc-badge--" + c, c == variant);
            }
        }
    }
}
