using System;
using System.Collections.Generic;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>Rivals' actions told out loud, for the attention that ran out.</summary>
    ///
    /// Someone walking away (or never having been looking) misses a round entirely. This puts
    /// one line at a time, big, where the eye already is: who just did what to whom.
    ///
    /// A fixed fade in and out; the TableTempo playback speed scales the on-screen time; two
    /// or more still waiting quickens the unread ones, so a chain keeps its order but can't
    /// sit unread for long. The strip is click-through.
    internal sealed class ActionCaptions
    {
        public enum Kind { Shot, Hit, Down, Heal, Cheat, Ropes, Steal, Duck, Item, Risen, Ghost }

        const float FadeIn = 0.12f;     // fast on, so the beat isn't missed
        const float FadeOut = 0.22f;    // easing off the back of it
        /// <summary>
        /// 0.35 also leaves room for both ramps (0.12 + 0.22 = 0.34), so even the shortest caption
        /// reaches full opacity.
        /// </summary>
        const float Shortest = 0.35f;   // below this the eye cannot take the line anyway

        readonly VisualElement root;
        readonly Label tag;
        readonly Label text;
        Caption current;
        float shownAt, showFor;
        readonly Queue<Caption> queue = new Queue<Caption>();

        public ActionCaptions(VisualElement parent)
        {
            tag = UiKit.Text("", "dc-caption-tag");
            text = UiKit.Text("", "dc-caption-text");
            // Rich text lets the colour markup in the queued lines render.
            text.enableRichText = true;
            root = UiKit.With(UiKit.Box("dc-caption"), tag, text);
            root.style.opacity = 0f;
            var strip = UiKit.With(UiKit.Box("dc-caption-strip"), root);
            UiKit.IgnorePicking(strip);
            parent.Add(strip);
        }

        /// <summary>The tag and colour an action of this kind is shown with.</summary>
        public static (string tag, Color color) Style(Kind kind)
        {
            // Any kind not listed, Item included, shows as ITEM.
            return kind switch
            {
                Kind.Shot => ("SHOT", new Color32(217, 74, 56, 255)),
                Kind.Hit => ("HIT", new Color32(184, 46, 46, 255)),
                Kind.Down => ("DOWN", new Color32(122, 20, 20, 255)),
                Kind.Heal => ("HEAL", new Color32(79, 158, 74, 255)),
                Kind.Cheat => ("CHEAT", new Color32(63, 127, 196, 255)),
                Kind.Ropes => ("ROPES", new Color32(154, 106, 58, 255)),
                Kind.Steal => ("STEAL", new Color32(142, 92, 194, 255)),
                Kind.Duck => ("DODGE", new Color32(138, 138, 122, 255)),
                Kind.Risen => ("RISEN", new Color32(216, 192, 122, 255)),
                Kind.Ghost => ("GHOST", new Color32(127, 156, 176, 255)),
                _ => ("ITEM", new Color32(201, 154, 60, 255)),
            };
        }

        /// <summary>
        /// Null means the event gets no caption. Arm order matters: the HandDecision guards are
        /// tried top down, and the null-card arm must stay above the last one, which reads
        /// e.Card.Def. Likewise the "throw" arm must precede the general Played/Discarded arm. A
        /// played or discarded event with no card falls to Item.
        /// </summary>
        public static Kind? KindOf(GameEvent e) => e.Type switch
        {
            GameEventType.Fired => Kind.Shot,
            GameEventType.Damaged => Kind.Hit,
            GameEventType.PlayerEliminated => Kind.Down,
            GameEventType.Healed => Kind.Heal,
            GameEventType.BeerSaved => Kind.Heal,
            GameEventType.Accused => Kind.Cheat,
            GameEventType.Sleeved => Kind.Cheat,
            GameEventType.JailSkipped => Kind.Ropes,
            GameEventType.CutLoose => Kind.Ropes,
            GameEventType.CardStolen => Kind.Steal,
            GameEventType.TrapSprung => Kind.Hit,
            GameEventType.CoverHit => Kind.Duck,
            GameEventType.StorePicked => Kind.Item,
            GameEventType.CardEquipped => Kind.Item,
            GameEventType.Peeked => Kind.Cheat,
            GameEventType.CardFlipped =>
                e.Text == "blackout" ? (e.Flag ? default(Kind?) : Kind.Shot)
                    : e.Text == "holdout" ? Kind.Cheat
                    : e.Text == "snakeoil" ? (e.Flag ? Kind.Heal : Kind.Hit)
                    : e.Text == "snake" ? (e.Flag ? Kind.Item : Kind.Hit)
                    : e.Text == "jail" ? Kind.Ropes
                    : e.Flag ? Kind.Item : Kind.Shot,
            GameEventType.BibleSaved => Kind.Heal,
            GameEventType.MissedInDark => e.Text == "chill" ? Kind.Ghost : Kind.Duck,
            GameEventType.Revived => Kind.Risen,
            GameEventType.GhostActed => Kind.Ghost,
            GameEventType.CardDrawn => Kind.Item,
            GameEventType.DynamitePassed => Kind.Item,
            GameEventType.Responded when e.Flag && e.Text == "chamber" => Kind.Duck,
            GameEventType.Responded when e.Flag && e.Text == "fireback" => Kind.Shot,
            GameEventType.Responded when e.Flag && e.Text == "backdown" => Kind.Duck,
            GameEventType.Responded when e.Flag && (e.Text == "accept" || e.Text == "decline") => Kind.Cheat,
            GameEventType.Responded when e.Card == null => null,
            GameEventType.Responded => e.Card.Def.Effect == CardEffect.Dodge ? Kind.Duck : Kind.Shot,
            GameEventType.CardPlayed or GameEventType.CardDiscarded when e.Text == "throw" => Kind.Shot,
            // By what the card does: damage is a shot, healing a heal, a warning a pile of
            // ropes; anything else an item.
            GameEventType.CardPlayed or GameEventType.CardDiscarded => e.Card?.Def.Effect switch
            {
                CardEffect.HiredGun or CardEffect.Duel or CardEffect.Blast
                    or CardEffect.Volley or CardEffect.Stampede => Kind.Shot,
                CardEffect.SnakeOil => Kind.Heal,
                CardEffect.Pickpocket => Kind.Steal,
                CardEffect.Bribe => Kind.Cheat,
                CardEffect.Beer or CardEffect.Saloon => Kind.Heal,
                CardEffect.Mirror => Kind.Cheat,
                CardEffect.Knife => Kind.Ropes,
                CardEffect.StickyFingers => Kind.Steal,
                CardEffect.Cross => Kind.Risen,
                _ => Kind.Item,
            },
            _ => null,
        };

        public void Add(GameEvent e, string coloredLine)
        {
            var kind = KindOf(e);
            // Events with no kind or an empty line are dropped and never queued.
            if (kind == null || string.IsNullOrEmpty(coloredLine)) return;
            queue.Enqueue(new Caption { Text = coloredLine, Kind = kind.Value });
        }

        public void Clear()
        {
            queue.Clear();
            current = null;
            root.style.opacity = 0f;
            TableTempo.CaptionsWaiting = 0; // nothing left in the stream to be cut past
        }

        /// <summary>Time the screen's captions off the unscaled clock and scale back with the
        /// playback speed; quicken when a queue builds.</summary>
        public void Update(PlayerView view)
        {
            // With no view, the queue is dropped and the strip hidden.
            if (view == null) { Clear(); return; }
            // Unscaled time means a paused or slowed timescale never holds the captions; their
            // pace comes only from the tempo level.
            float now = Time.unscaledTime;
            // An expired caption is cleared and the next one is shown in the same frame, so a
            // chain has no blank gap.
            if (current != null && now - shownAt >= showFor) current = null;
            if (current == null && queue.Count > 0)
            {
                current = queue.Dequeue();
                shownAt = now;
                float scale = TableTempo.CaptionSeconds(view.Config.TempoLevel);
                // queue.Count is read after the dequeue, so it counts only the captions still
                // behind this one. With none or one waiting, the full time applies. With three
                // waiting and a scale of 2 s, the time is 2*2/4 = 1 s. Shortest sets the floor.
                showFor = Mathf.Max(Shortest, queue.Count >= 2 ? scale * 2f / (queue.Count + 1) : scale);
                var (tag, color) = Style(current.Kind);
                UiKit.SetLabel(this.tag, tag);
                this.tag.style.backgroundColor = color;
                root.style.borderLeftColor = color;
                UiKit.SetLabel(text, current.Text);
            }

            // Published every frame so TableTempo sees the current backlog.
            TableTempo.CaptionsWaiting = queue.Count;
            if (current == null) { root.style.opacity = 0f; return; }
            float age = now - shownAt;
            // Opacity is the lower of the rising and falling ramps: at age 0.06 it is 0.5, and it
            // reaches 0 exactly when showFor runs out.
            float o = Mathf.Min(Mathf.Clamp01(age / FadeIn), Mathf.Clamp01((showFor - age) / FadeOut));
            root.style.opacity = o;
            // The line starts 6% oversize and settles to full size over the fade-in.
            float pop = 1f + 0.06f * (1f - Mathf.Clamp01(age / FadeIn));
            root.style.scale = new Scale(new Vector3(pop, pop, 1f));
        }

        sealed class Caption
        {
            public string Text;
            public Kind Kind;
        }
    }
}
