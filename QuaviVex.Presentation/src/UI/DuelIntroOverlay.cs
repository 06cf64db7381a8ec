using QuaviVex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// The street duel's two film strips plus the nameplates.
    ///
    /// With no shots bound <see cref="Refresh"/> shows no strips and no nameplates,
    /// only the blackout curtain when one is running.
    /// </summary>
    internal sealed class DuelIntroOverlay
    {
        readonly VisualElement layer;
        readonly VisualElement backdrop;
        readonly VisualElement curtain;
        readonly SplitView split;
        readonly VisualElement leftBlock;
        readonly VisualElement rightBlock;
        readonly Label leftName;
        readonly Label leftPlayer;
        readonly Label rightName;
        readonly Label rightPlayer;

        public DuelIntroOverlay(VisualElement root)
        {
            layer = UiKit.Layer("duel-intro");

            // Nothing here waits for a click, so none of it is pickable.
            backdrop = new VisualElement();
            backdrop.AddToClassList("dc-intro-backdrop");
            split = new SplitView();
            split.AddToClassList("dc-intro-split");

            leftName = UiKit.Text("", "dc-intro-name");
            leftPlayer = UiKit.Text("", "dc-intro-player");
            rightName = UiKit.Text("", "dc-intro-name");
            rightPlayer = UiKit.Text("", "dc-intro-player");
            leftBlock = UiKit.Box("dc-intro-block", "dc-intro-block--left").With(leftName, leftPlayer);
            rightBlock = UiKit.Box("dc-intro-block", "dc-intro-block--right").With(rightName, rightPlayer);

            layer.Add(backdrop);
            layer.Add(split);
            layer.Add(leftBlock);
            layer.Add(rightBlock);

            // Last, so it draws on top of everything above.
            curtain = new VisualElement();
            curtain.AddToClassList("dc-intro-curtain");
            layer.Add(curtain);

            UiKit.IgnorePicking(layer);
            // Every element added to the layer needs to be in this list, or it would catch clicks
            // meant for what lies beneath.
            foreach (VisualElement e in new VisualElement[] { backdrop, split, leftBlock, rightBlock, leftName, leftPlayer, rightName, rightPlayer, curtain })
            {
                e.pickingMode = PickingMode.Ignore;
            }

            UiKit.Show(layer, false);
            root.Add(layer);
        }

        public void Refresh()
        {
            float wipe = StreetDuel.Split;
            // Strips and nameplates need both shots and a non-zero wipe; otherwise only the
            // curtain can show.
            bool active = wipe > 0.001f && StreetDuel.LeftShot != null && StreetDuel.RightShot != null;
            float dark = StreetDuel.Blackout;

            // The layer stays visible during a blackout alone, so the curtain can draw without the
            // strips.
            UiKit.Show(layer, active || dark > 0.001f);
            UiKit.Show(curtain, dark > 0.001f);
            curtain.style.opacity = dark;
            UiKit.Show(backdrop, active);
            UiKit.Show(this.split, active);
            UiKit.Show(leftBlock, active);
            UiKit.Show(rightBlock, active);
            if (!active)
            {
                return;
            }

            this.split.Set(StreetDuel.LeftShot, StreetDuel.RightShot, wipe);
            // The backdrop peaks at 0.85 opacity; at wipe 0.5 it is 0.425.
            backdrop.style.opacity = wipe * 0.85f;

            leftName.text = StreetDuel.LeftName;
            leftPlayer.text = StreetDuel.LeftPlayer;
            rightName.text = StreetDuel.RightName;
            rightPlayer.text = StreetDuel.RightPlayer;
            // The slide distance has a 400 floor: a 1000-wide layer gives 620, and a 500-wide one
            // gives 400 rather than 310.
            float width = Mathf.Max(400f, layer.resolvedStyle.width * 0.62f);
            // At wipe 0.5 with width 620 each nameplate sits 310 off its rest position; at wipe
            // 1 both are at rest.
            float slide = (1f - wipe) * width;
            leftBlock.style.translate = new StyleTranslate(new Translate(-slide, 0));
            rightBlock.style.translate = new StyleTranslate(new Translate(slide, 0));
            leftBlock.style.opacity = wipe;
            rightBlock.style.opacity = wipe;
        }

        /// <summary>
        /// Two stills side by side, parted by a diagonal; each slides in from its own
        /// side as the wipe plays out.
        /// </summary>
        private sealed class SplitView : VisualElement
        {
            private static readonly Color Gold = new Color(0.91f, 0.72f, 0.35f, 1f);

            private Texture left;
            private Texture right;
            private float amount;

            public SplitView()
            {
                pickingMode = PickingMode.Ignore;
                generateVisualContent += Draw;
            }

            public void Set(Texture left, Texture right, float amount)
            {
                this.left = left;
                this.right = right;
                this.amount = amount;
                MarkDirtyRepaint();
            }

            private void Draw(MeshGenerationContext mgc)
            {
                Rect rect = contentRect;
                // The diagonal runs from 0.58w at the top to 0.42w at the bottom. At amount 0 each
                // frame is pushed 0.62w outward, so the left frame's furthest point (0.58w) lands
                // at -0.04w and the right frame's nearest (0.42w) at 1.04w, both fully off-screen.
                float w = rect.width, h = rect.height;
                // Before layout the rect can be empty, and Panel divides by w and h.
                if (w <= 1 || h <= 1)
                {
                    return;
                }

                // The diagonal between the two frames.
                float top = w * 0.58f, bottom = w * 0.42f;
                // A little extra so the junction passes off-screen instead of stopping on it.
                float slide = (1f - amount) * w * 0.62f;

                // Left frame: its right edge slopes back toward its own top corner.
                Panel(mgc, left, w, h, -slide, new Vector2(0, 0), new Vector2(top, 0), new Vector2(bottom, h), new Vector2(0, h));
                // Right frame: its left edge slopes away from its own top corner.
                Panel(mgc, right, w, h, +slide, new Vector2(top, 0), new Vector2(w, 0), new Vector2(w, h), new Vector2(bottom, h));

                // The seam is drawn on the unshifted diagonal, so it only lines up once the frames
                // have nearly closed; at 0.98 the frames are still offset by 0.02 × 0.62 ≈ 1.2% of
                // the width.
                if (amount < 0.98f)
                {
                    return; // the wipe has not finished – no gold seam
                }

                // A 6px gold seam along the diagonal.
                Painter2D p = mgc.painter2D;
                p.strokeColor = Gold;
                p.lineWidth = 6f;
                p.BeginPath();
                // The stroke overshoots the top and bottom by 4px so its end caps fall outside the
                // element.
                p.MoveTo(new Vector2(top, -4f));
                p.LineTo(new Vector2(bottom, h + 4));
                p.Stroke();
            }

            /// <summary>
            /// dx moves the corners but not their uv, which comes from the unshifted corner, so the
            /// picture slides with its frame instead of scrolling inside it.
            /// </summary>
            private static void Panel(MeshGenerationContext mgc, Texture tex, float w, float h, float dx, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
            {
                // A missing texture skips only this frame; the other frame and the seam still
                // draw.
                if (tex == null)
                {
                    return;
                }

                // Each corner maps into the texture's uv region by its place in the element.
                MeshWriteData mesh = mgc.Allocate(4, 6, tex);
                Rect uv = mesh.uvRegion;
                Vertex[] vertices = new Vertex[4];
                Vector2[] corners = { a, b, c, d };
                for (int i = 0; i < 4; i++)
                {
                    Vector2 p = corners[i];
                    // Y is flipped because uv grows upward while element y grows downward; the
                    // top-left corner (0,0) maps to (uv.xMin, uv.yMax).
                    Vector2 frac = new Vector2(p.x / w, 1f - p.y / h);
                    vertices[i] = new Vertex
                    {
                        position = new Vector3(p.x + dx, p.y, Vertex.nearZ),
                        tint = Color.white,
                        uv = new Vector2(uv.xMin + frac.x * uv.width, uv.yMin + frac.y * uv.height),
                    };
                }

                mesh.SetAllVertices(vertices);
                // Two triangles over a, b, c, d in order; the corners must keep going round the
                // quad in that order.
                mesh.SetAllIndices(new ushort[] { 0, 1, 2, 0, 2, 3 });
            }
        }
    }
}
