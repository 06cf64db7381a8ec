// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not the real package: the runtime panel
// behind a UIDocument. It lays elements out as simple boxes over the Screen size, picks, routes the
// stand-in Mouse to pointer enter/leave and clicks, runs scheduled items and generateVisualContent.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.InputSystem;

namespace UnityEngine.UIElements
{
    /// <summary>A panel: the surface an element tree is attached to.</summary>
    public interface IPanel
    {
        /// <summary>The topmost pickable, displayed, visible element at a panel point, else null.</summary>
        VisualElement Pick(Vector2 point);
    }

    /// <summary>Screen/panel conversions.</summary>
    public static class RuntimePanelUtils
    {
        /// <summary>A screen point (top-left origin) in panel coordinates; the stand-in panel is 1:1 with the screen.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    /// <summary>The component that owns a panel and its root element.</summary>
    public class UIDocument : MonoBehaviour
    {
        Panel owned;

        /// <summary>The root element; attached to this document's panel (sized to the Screen).</summary>
        public VisualElement rootVisualElement => (owned ??= new Panel()).root;

        // The panel update each frame: pointer input, scheduled items, repaint callbacks.
        void Update() => owned?.Tick();
    }

    /// <summary>The stand-in runtime panel.</summary>
    sealed class Panel : IPanel
    {
        const float CharWidth = 9f, LineHeight = 22f, WrapWidth = 480f, ScrollLines = 8f;
        static readonly Regex Tags = new Regex("<[^>]*>", RegexOptions.Compiled);

        internal readonly VisualElement root = new VisualElement { name = "root" };
        internal VisualElement focused;
        int doneEpoch = -1, doneW, doneH;
        float rowX, rowY, rowH;
        VisualElement pressed;
        readonly List<VisualElement> hovered = new List<VisualElement>();

        internal Panel() { root.ownPanel = this; }

        public VisualElement Pick(Vector2 point) => PickIn(root, point, false);

        static VisualElement PickIn(VisualElement e, Vector2 p, bool hiddenAbove)
        {
            if (e.DisplayNone || e is ScrollView && !e.worldBound.Contains(p)) return null;     // a list shows only its view
            bool hidden = e.style.visibility.keyword == StyleKeyword.Undefined ? e.HiddenSelf : hiddenAbove;
            List<VisualElement> kids = e.HierarchyChildren;
            for (int i = kids.Count - 1; i >= 0; i--)
            {
                VisualElement hit = PickIn(kids[i], p, hidden);
                if (hit != null) return hit;
            }
            return !hidden && e.pickingMode == PickingMode.Position && e.worldBound.Contains(p) ? e : null;
        }

        /// <summary>Lays the tree out again when anything changed since the last pass.</summary>
        internal void EnsureLayout()
        {
            if (doneEpoch == VisualElement.layoutEpoch && doneW == Screen.width && doneH == Screen.height) return;
            doneEpoch = VisualElement.layoutEpoch;
            doneW = Screen.width;
            doneH = Screen.height;
            Measure(root);
            root.laid = root.world = new Rect(0f, 0f, doneW, doneH);
            rowX = rowY = rowH = 0f;
            Arrange(root);
        }

        // Intrinsic size: in-flow children stack vertically; text adds its lines, wrapped at WrapWidth.
        static void Measure(VisualElement e)
        {
            float w = 0f, h = 0f;
            foreach (VisualElement c in e.HierarchyChildren)
            {
                Measure(c);
                if (c.DisplayNone || IsAbsolute(c)) continue;
                w = Math.Max(w, Pixels(c.style.width) ?? c.measuredW);
                h += Pixels(c.style.height) ?? c.measuredH;
            }
            string text = e is TextElement t ? t.text : null;
            if (!string.IsNullOrEmpty(text))
            {
                string[] lines = (e is TextElement te && te.enableRichText ? Tags.Replace(text, "") : text).Split('\n');
                foreach (string l in lines)
                {
                    w = Math.Max(w, Math.Min(l.Length * CharWidth, WrapWidth));
                    h += Math.Max(1f, MathF.Ceiling(l.Length * CharWidth / WrapWidth)) * LineHeight;
                }
            }
            if (e is BaseField<string> || e is BaseField<bool> || e is BaseField<int> || e is BaseField<float>) h = Math.Max(h, LineHeight);
            if (e is ScrollView && !Pixels(e.style.height).HasValue) h = Math.Min(h, ScrollLines * LineHeight);
            e.measuredW = w;
            e.measuredH = h;
        }

        // Named children of the root (the screens' layers) fill it; elements with left/top/right/bottom set
        // are placed absolutely; empty plain containers cover their parent; the panels of the layers, and
        // the root's other children, cover only their content and line up across the screen from the top
        // left, a new row where one is full, so that none lies over another; the rest stack top to bottom
        // at full width, flex-grow sharing the spare height.
        void Arrange(VisualElement e)
        {
            float W = e.laid.width, H = e.laid.height;
            if (e is ScrollView view)
            {
                // The content keeps its full height and moves up by the scroll offset, kept within it.
                VisualElement content = e.HierarchyChildren[0];
                float off = Math.Clamp(view.scrollOffset.y, 0f, Math.Max(0f, content.measuredH - H));
                Place(content, e, new Rect(0f, -off, W, content.measuredH));
                return;
            }
            var flow = new List<VisualElement>();
            float used = 0f, grow = 0f;
            foreach (VisualElement c in e.HierarchyChildren)
            {
                if (c.DisplayNone) { ZeroOut(c, e.world); continue; }
                if (IsAbsolute(c) || e == root && c.name.Length > 0) { Place(c, e, Absolute(c, W, H)); continue; }
                if (e == root) { InRow(c, e, W); continue; }
                if (Overlays(c)) { Place(c, e, new Rect(0f, 0f, Size(c.style.width, W) ?? W, H)); continue; }
                flow.Add(c);
                used += Size(c.style.height, H) ?? c.measuredH;
                StyleFloat g = c.style.flexGrow;
                if (g.keyword == StyleKeyword.Undefined && g.value > 0f) grow += g.value;
            }
            float spare = Math.Max(0f, H - used), y = 0f;
            foreach (VisualElement c in flow)
            {
                if (e.name.Length > 0) { InRow(c, e, W); continue; }
                float w = Size(c.style.width, W) ?? W, h = Size(c.style.height, H) ?? c.measuredH;
                StyleFloat g = c.style.flexGrow;
                if (grow > 0f && g.keyword == StyleKeyword.Undefined && g.value > 0f) h += spare * g.value / grow;
                Place(c, e, new Rect(0f, y, w, h));
                y += h;
            }
        }

        // The next place in the row of panels (layers lie at the screen's origin, so their places are the screen's).
        void InRow(VisualElement c, VisualElement parent, float W)
        {
            float w = Math.Min(W, Pixels(c.style.width) ?? c.measuredW), h = Pixels(c.style.height) ?? c.measuredH;
            if (rowX > 0f && rowX + w > W) { rowX = 0f; rowY += rowH; rowH = 0f; }
            Place(c, parent, new Rect(rowX, rowY, w, h));
            rowX += w;
            rowH = Math.Max(rowH, h);
        }

        void Place(VisualElement c, VisualElement parent, Rect r)
        {
            c.laid = r;
            c.world = new Rect(parent.world.x + r.x, parent.world.y + r.y, r.width, r.height);
            Arrange(c);
        }

        static void ZeroOut(VisualElement e, Rect parentWorld)
        {
            e.laid = new Rect(0f, 0f, 0f, 0f);
            e.world = new Rect(parentWorld.x, parentWorld.y, 0f, 0f);
            foreach (VisualElement c in e.HierarchyChildren) ZeroOut(c, e.world);
        }

        static Rect Absolute(VisualElement c, float W, float H)
        {
            IStyle s = c.style;
            float? l = Size(s.left, W), r = Size(s.right, W), t = Size(s.top, H), b = Size(s.bottom, H);
            bool fill = !l.HasValue && !r.HasValue && !t.HasValue && !b.HasValue && c.name.Length > 0;
            float w = Size(s.width, W) ?? (fill ? W : l.HasValue && r.HasValue ? W - l.Value - r.Value : c.measuredW);
            float h = Size(s.height, H) ?? (fill ? H : t.HasValue && b.HasValue ? H - t.Value - b.Value : c.measuredH);
            float x = l ?? (r.HasValue ? W - r.Value - w : 0f);
            float y = t ?? (b.HasValue ? H - b.Value - h : 0f);
            return new Rect(x, y, Math.Max(0f, w), Math.Max(0f, h));
        }

        // A layer (a named plain container), or one with no in-flow content that draws or holds absolutely placed
        // children, covers its parent; an empty one has no size.
        static bool Overlays(VisualElement c) =>
            c.style.height.keyword != StyleKeyword.Undefined
            && (c.name.Length > 0 || c.measuredH == 0f && (c.generateVisualContent != null || c.HierarchyChildren.Exists(IsAbsolute)))
            && (c.GetType() == typeof(VisualElement) || c.GetType().Namespace != typeof(VisualElement).Namespace);

        static bool IsAbsolute(VisualElement c)
        {
            IStyle s = c.style;
            return s.left.keyword == StyleKeyword.Undefined || s.top.keyword == StyleKeyword.Undefined
                || s.right.keyword == StyleKeyword.Undefined || s.bottom.keyword == StyleKeyword.Undefined;
        }

        static float? Pixels(StyleLength v) =>
            v.keyword == StyleKeyword.Undefined && v.value.unit == LengthUnit.Pixel ? v.value.value : null;

        static float? Size(StyleLength v, float of) =>
            v.keyword != StyleKeyword.Undefined ? null : v.value.unit == LengthUnit.Percent ? of * v.value.value / 100f : v.value.value;

        /// <summary>One panel update: pointer input, due scheduled items, repaint callbacks.</summary>
        internal void Tick()
        {
            RoutePointer();
            var all = new List<VisualElement>();
            Collect(root, all);
            long now = ScheduledItem.NowMs;
            foreach (VisualElement e in all)
            {
                if (e.scheduled == null || e.AttachedPanel != this) continue;
                foreach (ScheduledItem item in e.scheduled.ToArray()) if (item.dueMs <= now) item.Run();
            }
            foreach (VisualElement e in all)
            {
                if (!e.repaintDirty || e.generateVisualContent == null || e.AttachedPanel != this) continue;
                if (e.resolvedStyle.display == DisplayStyle.None) continue;
                e.repaintDirty = false;
                try { e.generateVisualContent(new MeshGenerationContext(e)); }
                catch (Exception ex) { Debug.LogError(ex.ToString()); }
            }
        }

        static void Collect(VisualElement e, List<VisualElement> into)
        {
            into.Add(e);
            foreach (VisualElement c in e.HierarchyChildren) Collect(c, into);
        }

        // The stand-in Mouse drives hover (PointerEnter/Leave) and left clicks, like Unity's runtime panel input.
        void RoutePointer()
        {
            Mouse mouse = Mouse.current;
            Vector2 s = mouse.position.ReadValue();
            VisualElement picked = Pick(new Vector2(s.x, Screen.height - s.y));
            var now = new List<VisualElement>();
            for (VisualElement e = picked; e != null; e = e.parent) now.Add(e);
            foreach (VisualElement e in hovered.ToArray())
                if (!now.Contains(e) && e.AttachedPanel == this) EventDispatch.Send(new PointerLeaveEvent(), e);
            for (int i = now.Count - 1; i >= 0; i--)
                if (!hovered.Contains(now[i])) EventDispatch.Send(new PointerEnterEvent(), now[i]);
            hovered.Clear();
            hovered.AddRange(now);
            if (mouse.leftButton.wasPressedThisFrame) pressed = picked;
            if (mouse.leftButton.wasReleasedThisFrame)
            {
                if (pressed != null && pressed == picked) EventDispatch.Click(picked);
                pressed = null;
            }
        }
    }
}
