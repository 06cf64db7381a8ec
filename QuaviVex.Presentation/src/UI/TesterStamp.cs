namespace QuaviVex.Presentation.UI
{
    using QuaviVex.Core;
    using UnityEngine;
    using UnityEngine.UIElements;

    /// <summary>
    /// The tester's stamp and the end of the road. Shown only when the build is a tester edition
    /// (<see cref="TesterEditionInfo"/>); on every other build it does not exist - the UI is
    /// exactly the full game.
    ///
    /// A quiet stamp in the corner lets the tester know which tester it is and when the edition
    /// runs out; screenshots for bug reports then show it too. When the validity date has passed
    /// a plain screen takes over (only the Quit button works - no saving, no playing), and the
    /// same happens if the clock is set far behind the build date.
    /// </summary>
    internal sealed class TesterStamp
    {
        // Blood red: typewritten notes are stamped in red ink
        private static readonly Color Ink = new Color(0.66f, 0.16f, 0.12f, 0.9f);
        private readonly VisualElement stamp;
        private readonly GameController controller;

        /// <summary>Null on every normal build - then no trace remains.</summary>
        public static TesterStamp CreateIfTester(VisualElement root, GameController controller)
        {
            // Null means a normal build: nothing is added and null is returned.
            TesterEditionInfo info = TesterEdition.Info;
            if (info == null)
            {
                return null;
            }

            TesterEdition.LogStartup();
            TesterEdition.State state = TesterEdition.Check();
            // The end screen is added first, so the stamp is drawn above it. The stamp ignores
            // picking, so Quit stays clickable.
            if (state != TesterEdition.State.Running)
            {
                root.Add(EndScreen(info, state));
            }

            return new TesterStamp(root, controller, info);
        }

        private TesterStamp(VisualElement root, GameController controller, TesterEditionInfo info)
        {
            this.controller = controller;
            // ToString("000") pads the copy number, so 7 shows as "007".
            stamp = UiKit.Box("dc-stamp").With(
                UiKit.Text("TESTER", "dc-stamp-word"),
                UiKit.Text(info.TesterName, "dc-stamp-name"),
                UiKit.Text("No. " + info.CopyNumber.ToString("000") + "  ·  until " + TesterEdition.ValidUntilText, "dc-stamp-small"),
                UiKit.Text("EDITION", "dc-stamp-word"));

            // two rings and two stars are painted around the stamp
            // Rings and stars are repainted whenever the stamp's visual content is regenerated, so
            // they follow its size.
            stamp.generateVisualContent += DrawRings;
            UiKit.IgnorePicking(stamp);
            root.Add(stamp);
            Refresh();
        }

        private static void DrawRings(MeshGenerationContext ctx)
        {
            Rect r = ctx.visualElement.contentRect;
            Painter2D p = ctx.painter2D;
            Vector2 c = new Vector2(r.width * 0.5f, r.height * 0.5f);
            float radius = Mathf.Min(r.width, r.height) * 0.5f;
            p.strokeColor = Ink;
            p.lineWidth = Mathf.Max(2f, radius * 0.05f);
            p.BeginPath();
            // Inset by a full line width so the outer stroke stays inside the rect.
            p.Arc(c, radius - p.lineWidth, Angle.Degrees(0f), Angle.Degrees(360f));
            p.Stroke();
            p.lineWidth = Mathf.Max(1f, radius * 0.02f);
            p.BeginPath();
            p.Arc(c, radius * 0.8f, Angle.Degrees(0f), Angle.Degrees(360f));
            p.Stroke();
            // star flourishes at left and right
            foreach (float side in new float[] { -1f, 1f })
            {
                Vector2 center = c + new Vector2(side * radius * 0.89f, 0f);
                DrawStar(p, center, radius * 0.07f);
            }
        }

        private static void DrawStar(Painter2D p, Vector2 center, float outer)
        {
            float inner = outer * 0.45f;
            p.fillColor = Ink;
            p.BeginPath();
            // Ten points 36° apart alternate outer and inner radius, starting at the top. Y is
            // negated because UI y grows downward.
            for (int i = 0; i < 10; i++)
            {
                float angle = Mathf.PI * 0.5f + i * Mathf.PI / 5f;     // up
                float rad = i % 2 == 0 ? outer : inner;
                Vector2 pt = center + new Vector2(Mathf.Cos(angle) * rad, -Mathf.Sin(angle) * rad);
                if (i == 0) { p.MoveTo(pt); } else { p.LineTo(pt); }
            }
            p.ClosePath();
            p.Fill();
        }

        public void Refresh()
        {
            // Every mode other than Menu counts as in game.
            bool gameRunning = controller.CurrentMode != GameController.Mode.Menu;
            stamp.EnableInClassList("dc-stamp--game", gameRunning);
        }

        private static VisualElement EndScreen(TesterEditionInfo info, TesterEdition.State state)
        {
            string message = state == TesterEdition.State.ClockTurnedBack
                ? "Your PC's clock seems to have gone back in time. Set the right date and start the game again."
                : "This tester edition ran until " + TesterEdition.ValidUntilText + ". Thank you for playing and for every bug you found, "
                  + info.TesterName + "!\n\nBarrels & Bullets is on its way to Steam – the full game will be waiting for you there.";

            VisualElement dim = UiKit.Layer("TesterEnd");
            dim.AddToClassList("dc-dim");
            dim.AddToClassList("dc-tester-end");
            // Unlike a plain Layer, this one catches clicks, so nothing behind it can be reached
            // and only Quit works.
            dim.pickingMode = PickingMode.Position;
            dim.Add(UiKit.Box("dc-panel", "dc-panel--solid", "dc-menu").With(
                UiKit.Text(state == TesterEdition.State.ClockTurnedBack ? "Check your clock" : "That's a wrap, partner", "dc-title"),
                UiKit.Text(message, "dc-text"),
                UiKit.Button("Quit", Quit)));
            return dim;
        }

        private static void Quit() => Application.Quit();
    }
}
