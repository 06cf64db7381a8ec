/*
 * Builds a paged rules guide as a UI Toolkit tree: a fixed table of lessons drives a numbered nav
 * column on one side and a single page on the other, with a picture, title, lead line, key/step
 * rows and a Back/Next footer. The constructor creates every element once and then calls
 * ShowLesson(0). After that, the nav buttons, Back and Next only call ShowLesson, which rewrites
 * the shared page in place from the chosen lesson. Pictures are textures loaded by name and
 * cached, except one lesson whose picture is a hand-painted roulette diagram built on first view
 * and afterwards only shown or hidden.
 */
using System;
using System.Collections.Generic;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// The in-game rules. Short pages instead of a wall of text - every one with a picture.
    /// </summary>
    internal sealed class QuickGuide
    {
        /// <summary>
        /// Top-level element holding nav and page; the caller attaches it to its own tree, since
        /// nothing here adds it anywhere.
        /// </summary>
        public VisualElement Root { get; }

        /// <summary>
        /// Lesson table in display order, where the array index is the page number (shown
        /// one-based). Each step key is either a literal label drawn as a key cap, or "role:" plus
        /// a Role member name, which ShowLesson renders as a role badge. An Image of
        /// "draw:roulette" selects the painted diagram instead of a texture.
        /// </summary>
        private static readonly Lesson[] Lessons =
        {
            new()
            {
                Title = "The goal", Image = "goal",
                Lead = "Hidden roles at a western table. Only the Marshal wears his star openly – everyone else keeps their role secret until they fall. Watch who shoots at whom.",
                Steps = new (string key, string text)[]
                {
                    ("role:Marshal", "Take down every Bandit and the Outlaw. Goes first, extra lives."),
                    ("role:Ranger", "Protect the Marshal – without giving yourself away."),
                    ("role:Bandit", "Shoot the Marshal. That's all it takes."),
                    ("role:Drifter", "Be the very last one standing (tables of 5 and more)."),
                },
            },
            new()
            {
                Title = "Your turn", Image = "turn",
                Lead = "Every turn has three steps. Your items wait in the bar at the bottom of the screen.",
                Steps = new (string key, string text)[]
                {
                    ("1", "Draw 2 items."),
                    ("2", "Act: fire your revolver, use items, lay them out – in any order."),
                    ("Space", "End your turn. You keep at most 5 items."),
                },
            },
            new()
            {
                Title = "Shooting", Image = "shoot",
                Lead = "Your revolver has six chambers, and only you know how many are loaded (●●○○○○). Everyone else's is a guess.",
                Steps = new (string key, string text)[]
                {
                    ("R", "Draw the revolver, then click any player. One shot a turn, one chamber each."),
                    ("Dodge", "Shot at? Click a Dodge to get out of the way – or take the hit and lose a life."),
                    ("Bullets", "Use Bullets to load 2 more chambers."),
                },
            },
            new()
            {
                Title = "Items", Image = "items",
                Lead = "Items are little objects, not cards. Point at any of them – in your bar or on the table – to read what it does.",
                Steps = new (string key, string text)[]
                {
                    ("Click", "Use an item. Does it need a target? Click the item, then a player."),
                    ("Lay out", "Cover, weapons, the lucky coin… stay in front of you until someone lassos them."),
                    ("Point", "Point at a nameplate to see that player's character, items and laid-out gear."),
                },
            },
            new()
            {
                Title = "Cheating", Image = "sleeve",
                Lead = "Everybody sees you fiddle with your sleeve – nobody sees what went up it.",
                Steps = new (string key, string text)[]
                {
                    ("S", "Slip an item up your sleeve – any time, as long as nobody is answering."),
                    ("A", "Accuse a cheat, once a round. Caught: they lose the item and a life. Clean sleeves: you lose a life."),
                },
            },
            new()
            {
                Title = "Help your side", Image = "help",
                Lead = "A favour tells the table whose side you're on – so choose who you help.",
                Steps = new (string key, string text)[]
                {
                    ("C", "Hogtied friend? Shoot the ropes off them (1 chamber) – or cut them loose with a Bowie Knife."),
                    ("Cross", "Holy Cross: raise a fallen friend for one more turn."),
                    ("Watch", "Saw somebody get helped? Now you know a little more about both of them."),
                },
            },
            new()
            {
                Title = "Russian Roulette", Image = "draw:roulette",
                Lead = "Lay it out in front of you. At the start of every turn its holder pulls the trigger: one live round in six chambers, and the cylinder is never spun again.",
                Steps = new (string key, string text)[]
                {
                    ("Empty", "An empty chamber clicks: nothing happens, the revolver slides to the next player."),
                    ("POW", "The live round: −2 lives (Nell Carter −1). That roulette is spent."),
                    ("Odds", "1 in 6, then 1 in 5, 1 in 4… every empty click makes the next pull deadlier – the last chamber always fires."),
                },
            },
            new()
            {
                Title = "High Noon", Image = "noon",
                Lead = "Only two left standing? The bell strikes noon at once – no more turns, just the draw.",
                Steps = new (string key, string text)[]
                {
                    ("Wait", "Keep still until DRAW! appears."),
                    ("Click", "Then click (or press Space) – the quicker hand wins the round, too early loses it. Best of 3, lives don't count."),
                    ("Edge", "The damage you dealt over the game and your loaded chambers give a small head start."),
                },
            },
            new()
            {
                Title = "The peddler", Image = "market",
                Lead = "Gold nuggets buy items from the peddler in the corner. Nobody sees your gold – or what you bought.",
                Steps = new (string key, string text)[]
                {
                    ("M", "Open the black market while it's someone else's turn – one deal a round."),
                    ("Gold", "+1 for every hit, +2 for a takedown, +2 for a Gold Bar. The item arrives at the start of your turn."),
                },
            },
            new()
            {
                Title = "Boot Hill", Image = "boothill",
                Lead = "Fallen? You're out – but not gone. Keep playing along from up on the hill.",
                Steps = new (string key, string text)[]
                {
                    ("Call", "Who falls next, who wins – one call each, XP if you're right."),
                    ("Reach", "Cold Breath, Revenge, Whisper – each once a game, and they really count."),
                    ("T", "Talk with the other ghosts. The living don't hear a word."),
                },
            },
        };

        /// <summary>
        /// Number of pages, 10 for the table above; the same length bounds the clamp in ShowLesson.
        /// </summary>
        public static int Count => Lessons.Length;

        private readonly VisualElement nav;
        private readonly VisualElement picture;
        private readonly VisualElement steps;
        private readonly Label title;
        private readonly Label lead;
        private readonly Label counter;
        private readonly Label pictureNote;
        private readonly Button prev;
        private readonly Button next;
        /// <summary>
        /// Holds one button per lesson in table order, so button i is the one highlighted while
        /// lesson i is shown.
        /// </summary>
        private readonly List<Button> navButtons = new();
        /// <summary>
        /// Texture cache keyed by image name; it also keeps names that failed to load, stored as
        /// null.
        /// </summary>
        private readonly Dictionary<string, Texture2D> images = new();
        /// <summary>
        /// Index of the lesson on screen, kept within 0..Count-1 by ShowLesson.
        /// </summary>
        private int current;

        public QuickGuide()
        {
            nav = UiKit.Box("dc-guide-nav");
            for (var i = 0; i < Lessons.Length; i++)
            {
                // Copies the loop variable so each click handler keeps its own index; capturing i
                // directly would give every button the value Lessons.Length once the loop ends.
                var index = i;
                var button = UiKit.Button($"{i + 1}  {Loc.T(Lessons[i].Title)}", () => ShowLesson(index), "dc-guide-navitem");
                navButtons.Add(button);
                nav.Add(button);
            }

            // Fallback caption inside the picture, filled with the lesson title when no picture is
            // available.
            pictureNote = UiKit.Text("", "dc-guide-picture-note");
            picture = UiKit.Box("dc-guide-picture").With(pictureNote);
            title = UiKit.Text("", "dc-guide-title");
            lead = UiKit.Text("", "dc-guide-lead");
            steps = UiKit.Box("dc-guide-steps");
            counter = UiKit.Text("", "dc-small", "dc-muted", "dc-guide-counter");
            // Back and Next step relative to current; ShowLesson clamps out-of-range values, and
            // the buttons are also disabled at either end.
            prev = UiKit.Button("◀ Back", () => ShowLesson(current - 1), "dc-button--secondary", "dc-button--small");
            next = UiKit.Button("Next ▶", () => ShowLesson(current + 1), "dc-button--small");

            var page = UiKit.Box("dc-guide-page").With(
                picture, title, lead, steps,
                UiKit.Box("dc-row", "dc-guide-footer").With(prev, counter, next));

            Root = UiKit.Box("dc-row", "dc-guide").With(nav, page);
            // Fills the page with the first lesson so the guide is never shown blank.
            ShowLesson(0);
        }

        /// <summary>
        /// Redraws the one shared page for the given lesson: it clamps the index, moves the nav
        /// highlight, swaps picture and text, and rebuilds the step rows from scratch. Any int is
        /// accepted; for example, -1 shows lesson 0 and 12 shows lesson 9.
        /// </summary>
        public void ShowLesson(int index)
        {
            current = Mathf.Clamp(index, 0, Lessons.Length - 1);
            var lesson = Lessons[current];
            for (var i = 0; i < navButtons.Count; i++)
                navButtons[i].EnableInClassList("dc-guide-navitem--on", i == current);

            title.text = Loc.T(lesson.Title);
            lead.text = Loc.T(lesson.Lead);
            // The roulette lesson has no texture because its picture is drawn, so it skips the
            // image lookup and the title fallback.
            var drawn = lesson.Image == "draw:roulette";
            var texture = drawn ? null : Image(lesson.Image);
            // Without a texture the background is cleared; otherwise the previous lesson's picture
            // would stay visible.
            picture.style.backgroundImage = texture != null ? new StyleBackground(texture) : StyleKeyword.None;
            pictureNote.text = texture != null || drawn ? "" : Loc.T(lesson.Title);
            // The diagram is created on the first visit to the roulette lesson and reused
            // afterwards; it stays a child of picture and is hidden on every other lesson.
            if (drawn && roulette == null) picture.Add(roulette = RouletteDiagram());
            if (roulette != null) UiKit.Show(roulette, drawn);
            // Old rows are removed before new ones are added, since the same container serves
            // every lesson.
            steps.Clear();
            foreach (var (key, text) in lesson.Steps)
            {
                Label step;
                if (key.StartsWith("role:"))
                {
                    // Strips the five-character "role:" prefix and parses the rest as a Role name;
                    // Enum.Parse throws for a name that Role does not define.
                    var role = (Role)Enum.Parse(typeof(Role), key[5..]);
                    step = UiKit.Text(RoleNames.Name(role), "dc-badge", "dc-badge--" + role, "dc-guide-role");
                }
                else step = UiKit.Text(key, "dc-key");
                steps.Add(UiKit.Box("dc-row", "dc-guide-step").With(step, UiKit.Text(text, "dc-guide-steptext")));
            }
            // One-based page counter, e.g. "7 / 10" for the roulette lesson at index 6.
            counter.text = $"{current + 1} / {Lessons.Length}";
            prev.SetEnabled(current > 0);
            next.SetEnabled(current < Lessons.Length - 1);
        }

        // The roulette diagram, drawn by hand.
        private VisualElement roulette;

        /// <summary>
        /// Builds the two-panel roulette picture: an empty-chamber half and a live-round half, each
        /// a cylinder drawing above a heading and an explanation. Each cylinder element repaints
        /// itself through generateVisualContent, so the drawing follows its current size.
        /// </summary>
        private static VisualElement RouletteDiagram()
        {
            VisualElement Half(bool live, string heading, string text)
            {
                var barrel = new VisualElement();
                barrel.AddToClassList("dc-roulette-drum");
                barrel.generateVisualContent += ctx => DrawCylinder(ctx, live);
                return UiKit.Box("dc-roulette-half").With(
                    barrel,
                    UiKit.Text(heading, "dc-roulette-heading", live ? "dc-roulette-heading--live" : "dc-roulette-heading--empty"),
                    UiKit.Text(text, "dc-roulette-text"));
            }
            return UiKit.Box("dc-row", "dc-roulette").With(
                Half(false, "Empty chamber – click", "Nothing happens. It slides to the next player, one chamber fewer to go."),
                Half(true, "Live round – POW!", "−2 lives (Nell Carter −1). The roulette is spent."));
        }

        // A western revolver cylinder seen from the back, hammer up.
        private static void DrawCylinder(MeshGenerationContext ctx, bool live)
        {
            // Paints into the element's own content rect with the vector painter. Later shapes
            // cover earlier ones, so the order is burst, drum, centre hole, chambers, cartridge,
            // then hammer.
            var p = ctx.painter2D;
            var rect = ctx.visualElement.contentRect;
            void Disc(Vector2 at, float radius, Color fill)
            {
                p.fillColor = fill;
                p.BeginPath();
                p.Arc(at, radius, new UnityEngine.UIElements.Angle(0), new UnityEngine.UIElements.Angle(360), ArcDirection.Clockwise);
                p.ClosePath();
                p.Fill();
            }
            // Sizes everything from the shorter side. A 200×160 rect gives an outer radius of
            // 59.2, and the centre sits 6% of that radius below the middle to leave room for the
            // hammer spur above.
            var outer = Mathf.Min(rect.width, rect.height) * 0.37f;
            var center = new Vector2(rect.width * 0.5f, rect.height * 0.5f + outer * 0.06f);
            var drum = new Color(0.36f, 0.34f, 0.32f);
            var bore = new Color(0.07f, 0.06f, 0.05f);
            var brass = new Color(0.86f, 0.66f, 0.28f);
            var trim = new Color(0.91f, 0.72f, 0.35f);
            if (live)
            {
                // The shot: a jagged red-orange burst.
                p.fillColor = new Color(0.86f, 0.24f, 0.12f, 0.85f);
                p.BeginPath();
                // Places 24 points 15° apart that alternate between 1.32 and 1.02 times the
                // radius, making a 12-pointed star that sticks out around the drum drawn next.
                for (var i = 0; i < 24; i++)
                {
                    var angle = i * Mathf.PI / 12f;
                    var reach = i % 2 == 0 ? outer * 1.32f : outer * 1.02f;
                    var at = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * reach;
                    if (i == 0) p.MoveTo(at); else p.LineTo(at);
                }
                p.ClosePath();
                p.Fill();
            }
            Disc(center, outer, drum);                    // the cylinder
            Disc(center, outer * 0.16f, bore);            // the center pin hole
            // The single cartridge sits in chamber 0, directly under the hammer, in the live half,
            // and in chamber 2 in the empty half.
            var loaded = live ? 0 : 2;
            var chamber = outer * 0.22f;
            for (var i = 0; i < 6; i++)
            {
                // Chambers are 60° apart starting at -90°, which is straight up because UI y grows
                // downward. At 0.58 of the radius, chamber 0 lands on the same point as the hammer
                // ring drawn below.
                var angle = -Mathf.PI / 2 + i * Mathf.PI / 3;
                var at = center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (outer * 0.58f);
                Disc(at, chamber, bore);
                if (i == loaded)
                {
                    Disc(at, chamber * 0.82f, brass); // a cartridge base, rim and all
                    Disc(at, chamber * 0.3f, new Color(0.62f, 0.45f, 0.18f));
                }
            }
            // The hammer, up: a ring with its spur.
            var hammer = center + new Vector2(0f, -outer * 0.58f);
            p.strokeColor = trim;
            // Line width scales with size but never drops below 2, so the ring stays visible on
            // small drums.
            p.lineWidth = Mathf.Max(2f, outer * 0.05f);
            p.BeginPath();
            p.Arc(hammer, chamber * 1.28f, new UnityEngine.UIElements.Angle(0), new UnityEngine.UIElements.Angle(360), ArcDirection.Clockwise);
            p.Stroke();
            p.fillColor = trim;
            p.BeginPath();
            // The spur triangle has a base 0.26 radii wide at 1.20 radii above the centre and
            // narrows to a tip at 0.98 radii, just inside the drum's edge.
            p.MoveTo(center + new Vector2(-outer * 0.13f, -outer * 1.20f));
            p.LineTo(center + new Vector2(outer * 0.13f, -outer * 1.20f));
            p.LineTo(center + new Vector2(0f, -outer * 0.98f));
            p.ClosePath();
            p.Fill();
        }

        /// <summary>
        /// Loads a guide texture from the Resources path Guide/&lt;name&gt; on first request. The
        /// result, including null when nothing loads, is cached so later visits skip the lookup.
        /// </summary>
        private Texture2D Image(string name)
        {
            if (!images.TryGetValue(name, out var image))
                images[name] = image = Resources.Load<Texture2D>("Guide/" + name);
            return image;
        }

        /// <summary>
        /// Plain data for one page; only the static table constructs it.
        /// </summary>
        private sealed class Lesson
        {
            public string Title;
            public string Image;
            public string Lead;
            public (string key, string text)[] Steps;
        }
    }
}
