/*
 * Shows at most one beginner tip panel at a time while a game is running. Each Refresh call checks
 * the current PlayerView: if no tip is showing, it picks the first tip in array order that is not
 * yet marked seen and whose condition holds; if one is showing, it keeps it until the condition
 * stops holding. A tip counts as seen after the player dismisses it, or after its condition lapses
 * once it has been on screen for more than 2.5 seconds. Seen flags and the on/off switch live in
 * PlayerPrefs, so they last across sessions.
 */
using System;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// One-time teaching coach for the first round: when the newcomer faces something they
    /// might otherwise miss (choosing, dodging, the blue laid-out row, the peddler, cheating,
    /// guessing…) a single line explains it, then disappears forever (PlayerPrefs dc.tip.&lt;id&gt;).
    /// </summary>
    internal sealed class FirstGameTips
    {
        public const string EnabledKey = "dc.tips";
        const string SeenPrefix = "dc.tip.";

        /// <summary>
        /// Must list every Tip Id built in the constructor. ResetSeen clears only these keys, so a
        /// tip missing here would stay hidden after tips are turned back on.
        /// </summary>
        static readonly string[] AllIds = { "choose", "role", "turn", "target", "dodge", "discardShot", "discard", "laidout", "peddler", "cheat", "guess", "emote" };

        readonly GameController controller;
        readonly TableView table;
        readonly Tip[] tips;
        readonly VisualElement panel;
        readonly Label text;
        /// <summary>
        /// Null means no tip is on screen. shownAt uses unscaled time, so pausing or a changed time
        /// scale does not stretch or shrink the 2.5 second grace period.
        /// </summary>
        Tip current;
        float shownAt;

        /// <summary>Tips on by default; turning them back on shows every tip again.</summary>
        public static bool Enabled
        {
            // A missing key reads as 1, so a fresh install starts with tips on.
            get => PlayerPrefs.GetInt(EnabledKey, 1) == 1;
            set
            {
                PlayerPrefs.SetInt(EnabledKey, value ? 1 : 0);
                if (value)
                {
                    // The seen flags are deleted before the single Save below, so both changes are
                    // written together.
                    ResetSeen();
                }
                PlayerPrefs.Save();
            }
        }

        public string CurrentId => current?.Id;

        public FirstGameTips(VisualElement root, GameController controller, TableView table)
        {
            this.controller = controller;
            this.table = table;

            // Array order sets priority, because Refresh shows the first unseen match. For
            // example, on your turn with a target selected, "turn" fails on SelectedUid != -1, so
            // "target" can appear instead. The predicates read this.table, so they depend on the
            // table's selection state at the time Refresh runs.
            tips = new[]
            {
                new Tip { Id = "choose", Text = "Choose your character. Each has its own ability and number of lives – click one or press 1–3.", When = v => v.Phase == Phase.CharacterSelection && v.OwnOffer != null && v.OwnOffer.Count > 0 },
                new Tip { Id = "role", Text = "Your role and goal are bottom left. Everyone sees the Marshal; the other roles are secret – who shoots at whom tells you who's who.", When = v => v.Phase == Phase.Playing && !v.IsMyTurn && !v.MustRespond },
                new Tip { Id = "turn", Text = "It's your turn. Press R to draw your revolver and click an opponent to fire (each shot spends a chamber). Gold-labelled items can be used – hover to read, click to use. Space ends the turn.", When = v => v.Phase == Phase.Playing && v.IsMyTurn && !v.MustRespond && this.table.SelectedUid == -1 },
                new Tip { Id = "target", Text = "Pick a target: click an opponent or their nameplate – your revolver reaches the whole table. Right-click cancels.", When = v => v.Phase == Phase.Playing && this.table.SelectedUid != -1 },
                new Tip { Id = "dodge", Text = "Someone is shooting at you! Click a Dodge (the sandbag) to avoid it – or take the hit and lose a life.", When = v => v.MustRespond && v.RequestKind == RequestKind.Dodge },
                new Tip { Id = "discardShot", Text = "Discard Bullets by clicking them, or lose a life.", When = v => v.MustRespond && v.RequestKind == RequestKind.DiscardShot },
                new Tip { Id = "discard", Text = "At the end of your turn you keep at most 5 items. Click the item to drop.", When = v => v.MustRespond && v.RequestKind == RequestKind.Discard },
                new Tip { Id = "laidout", Text = "Blue items you lay out stay on the table in front of you and work on their own; your weapon always lies in the first spot. Hover any item on the table to read it.", When = v => v.Phase == Phase.Playing && !v.MustRespond && Own(v)?.Equipment != null && Own(v).Equipment.Count > 0 },
                new Tip { Id = "peddler", Text = "You've got gold. Press M for the peddler in the corner – one purchase per round, it lands in your hand at the start of your next turn. Nobody sees your deals.", When = v => v.Phase == Phase.Playing && v.IsMyTurn && !v.MustRespond && v.OwnNuggets > 0 && !v.OwnBoughtThisRound && v.Turn >= 2 },
                new Tip { Id = "cheat", Text = "Somebody just fiddled with their sleeve… On your turn press A and click them to accuse. Right – they pay. Wrong – you do. You can cheat too: S hides an item.", When = v => v.Phase == Phase.Playing && v.IsMyTurn && !v.MustRespond && v.Turn >= 3 },
                new Tip { Id = "guess", Text = "Got a hunch who's who? Hover over an opponent and press F – only you see the note.", When = v => v.Phase == Phase.Playing && v.Turn >= 4 && !v.IsMyTurn && !v.MustRespond },
                new Tip { Id = "emote", Text = "Hold T and point at a quip – the others see it in a speech bubble. Esc opens the menu, Tab skips a scene.", When = v => v.Phase == Phase.Playing && v.Turn >= 7 && !v.IsMyTurn && !v.MustRespond },
            };

            text = UiKit.Text("", "dc-text");
            panel = UiKit.Box("dc-panel", "dc-tip").With(
                UiKit.Text("Beginner tip", "dc-tip-title"),
                text,
                UiKit.Box("dc-row").With(
                    UiKit.Button("Got it", Dismiss, "dc-button--small"),
                    UiKit.Button("Turn off tips", TurnOff, "dc-button--secondary", "dc-button--small")));
            root.Add(panel);
            UiKit.Show(panel, false);
        }

        static void ResetSeen()
        {
            foreach (string id in AllIds)
                PlayerPrefs.DeleteKey(SeenPrefix + id);
        }

        /// <summary>
        /// Returns null when Players is null or the viewer is not in the list. That is why the
        /// "laidout" condition uses ?. before Equipment.
        /// </summary>
        static PublicPlayerInfo Own(PlayerView v)
        {
            if (v.Players != null)
                foreach (PublicPlayerInfo p in v.Players)
                    if (p.Id == v.ViewerId) return p;
            return null;
        }

        /// <summary>
        /// Each tip has its own key, for example "dc.tip.dodge".
        /// </summary>
        static bool Seen(Tip t) => PlayerPrefs.GetInt(SeenPrefix + t.Id, 0) == 1;
        static void MarkSeen(Tip t)
        {
            PlayerPrefs.SetInt(SeenPrefix + t.Id, 1);
            PlayerPrefs.Save();
        }

        public void Refresh(bool blocked)
        {
            PlayerView view = controller.Session?.View;
            // Tips show only when a view exists, the game is not over, and the game is either not
            // online or this client is the host. Online guests never see them.
            bool inGame = view != null && (controller.CurrentMode != GameController.Mode.Online || (controller.Online?.IsHost ?? false)) && view.Phase != Phase.GameOver;

            // Hide also clears current without marking it seen. A tip interrupted this way can
            // therefore show again later.
            if (!Enabled || !inGame || blocked || TableInput.InStreet)
            {
                Hide();
                return;
            }

            // While a tip is showing, no other tip is considered, even one earlier in the array.
            if (current != null)
            {
                // Still true? Keep showing. Condition went away within the first
                // couple of seconds (e.g. the cylinder phase ended as you reacted)?
                // It was a flash, not something to memorise – don't burn the one-time
                // tip on text nobody could read.
                if (!current.When(view))
                {
                    // Example: a tip shown at 10.0 whose condition lapses at 11.5 has been up for
                    // 1.5 seconds, so it is not marked and can return. If the condition lapses at
                    // 13.0 instead, the tip is marked seen.
                    if (Time.unscaledTime - shownAt > 2.5f)
                        MarkSeen(current);
                    Hide();
                }
                return;
            }

            // Seen is read from PlayerPrefs for each candidate tip on every call in which no tip
            // is showing.
            foreach (Tip tip in tips)
            {
                if (!Seen(tip) && tip.When(view))
                {
                    current = tip;
                    shownAt = Time.unscaledTime;
                    UiKit.SetLabel(text, tip.Text);
                    UiKit.Show(panel, true);
                    return;
                }
            }
        }

        void Hide()
        {
            current = null;
            UiKit.Show(panel, false);
        }

        void Dismiss()
        {
            // Does nothing but hide when no tip is current.
            if (current != null)
                MarkSeen(current);
            Hide();
        }

        void TurnOff()
        {
            // Goes through the Enabled setter, which keeps the seen flags. They are cleared only
            // when tips are switched back on.
            Enabled = false;
            Hide();
        }

        sealed class Tip
        {
            public string Id;
            public string Text;
            public Func<PlayerView, bool> When;
        }
    }
}
