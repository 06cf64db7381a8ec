using System;
using QuaviVex.Core;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// The leave prompt and a general yes/no question. Used on local and online games alike.
    /// </summary>
    internal sealed class ConfirmDialog
    {
        /// <summary>
        /// Only the most recently constructed dialog is reachable. Ask, AskLeave and Cancel all go
        /// through it.
        /// </summary>
        private static ConfirmDialog instance;
        public static bool IsOpen => instance != null && instance.layer.style.display != DisplayStyle.None;

        private readonly VisualElement layer;
        private readonly Label question, note;
        private readonly Button yes, no;
        private Action onYes;

        public ConfirmDialog(VisualElement root)
        {
            question = UiKit.Text("", "dc-h2");
            question.style.whiteSpace = WhiteSpace.Normal;
            note = UiKit.Text("", "dc-small");
            note.style.whiteSpace = WhiteSpace.Normal;
            // The action is taken before Close clears it and runs after the dialog is hidden. That
            // lets it call Ask again without the new prompt being hidden straight away.
            yes = UiKit.Button("Yes, leave", () => { var then = onYes; Close(); then?.Invoke(); });
            no = UiKit.Button("Stay", Close, "dc-button--secondary");

            var card = UiKit.With(UiKit.Box("dc-panel", "dc-panel--solid", "dc-menu", "dc-confirm"),
                question, note, UiKit.With(UiKit.Box("dc-row"), yes, no));
            layer = UiKit.Layer("Confirm");
            layer.AddToClassList("dc-dim");
            // The dimmed layer itself takes pointer events, so clicks don't reach the panels
            // beneath while it is open.
            layer.pickingMode = PickingMode.Position;
            layer.Add(card);
            root.Add(layer);
            UiKit.Show(layer, false);
            instance = this;
        }

        /// <summary>Ask a yes/no question; act only on yes. Falls through to acting when not wired up.</summary>
        public static void Ask(string text, string detail, Action then)
        {
            // With no dialog constructed, the action runs at once without a question.
            if (instance == null) { then?.Invoke(); return; }
            UiKit.SetLabel(instance.question, text);
            UiKit.SetLabel(instance.note, detail ?? "");
            // The note line is hidden when detail is null or empty.
            UiKit.Show(instance.note, !string.IsNullOrEmpty(detail));
            // A second Ask while one is open replaces the pending action, and the earlier one
            // never runs.
            instance.onYes = then;
            UiKit.Show(instance.layer, true);
            // Brought to the front so it sits above layers added after it.
            instance.layer.BringToFront();
        }

        /// <summary>The leave prompt itself: "leave?" with what leaving means for this kind of game.</summary>
        public static void AskLeave(GameController controller, Action leave)
        {
            var online = controller.CurrentMode == GameController.Mode.Online;
            // The host case is checked before the general online case. Only a host's leaving ends
            // the game for everyone.
            var detail = online && controller.Online?.Host != null ? "You're the host: the game ends for everyone at the table."
                       : online ? "The table plays on – a bot takes your seat."
                       : "This game ends – it can't be picked up again.";
            Ask("Leave this game for the main menu?", detail, leave);
        }

        /// <summary>Close it without acting – "keep playing".</summary>
        public static void Cancel() { if (instance != null) instance.Close(); }

        private void Close() { onYes = null; UiKit.Show(layer, false); }
    }
}
