/*
 * Shows a dimmed pause overlay with Open and hides it with Close. Offline, Open saves
 * Time.timeScale and sets it to zero, and Close writes the saved value back. Online nothing is
 * frozen, and the note says the turn timer keeps running. Both methods switch TableInput off and
 * on, so the table ignores input while the menu shows. Leaving asks for confirmation, then closes
 * the menu before the main menu opens.
 */
using System;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// Pause menu. Online the game keeps running – the server can not be paused – so it says so;
    /// offline it freezes.
    /// </summary>
    internal sealed class PauseMenu
    {
        private readonly VisualElement layer;
        private readonly Label note;
        private readonly GameController controller;
        private readonly TableInput input;
        /// <summary>
        /// Scale to restore on Close; it stays 1 until an offline Open has stored one.
        /// </summary>
        private float timeScaleBefore = 1f;

        public bool IsOpen { get; private set; }

        public PauseMenu(VisualElement root, GameController controller, TableInput input,
                         Action openSettings, Action openRules, Action openReport)
        {
            this.controller = controller;
            this.input = input;
            note = UiKit.Text("", "dc-small");

            VisualElement panel = UiKit.With(UiKit.Box("dc-panel", "dc-panel--solid", "dc-menu", "dc-pause"),
                UiKit.Text("Paused", "dc-h2"), note,
                UiKit.Button("Resume", Close),
                UiKit.Button("Settings", openSettings, "dc-button--secondary"),
                UiKit.Button("How to play (F1)", openRules, "dc-button--secondary"),
                UiKit.Button("Report a bug / suggest", openReport, "dc-button--secondary"),
                UiKit.Button("Leave game", Leave, "dc-button--secondary"));

            layer = UiKit.Layer("Pause");
            layer.AddToClassList("dc-dim");
            // Position picking lets the dim layer catch pointer events, so clicks don't reach the
            // table underneath.
            layer.pickingMode = PickingMode.Position;
            layer.Add(panel);
            root.Add(layer);
            UiKit.Show(layer, false);
        }

        private bool Offline => controller.CurrentMode == GameController.Mode.Offline;

        public void Open()
        {
            if (IsOpen) return;
            IsOpen = true;
            note.text = Offline ? "The game waits until you resume." : "The online game keeps going – your turn timer is still running.";
            if (Offline)
            {
                // If time is already stopped, 1 is stored instead, so Close doesn't leave the game
                // frozen: timeScale 0 → saved 1.
                timeScaleBefore = Time.timeScale > 0f ? Time.timeScale : 1f;
                Time.timeScale = 0f;
            }
            input.Enabled = false;
            UiKit.Show(layer, true);
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            Time.timeScale = timeScaleBefore;
            input.Enabled = true;
            UiKit.Show(layer, false);
        }

        /// <summary>
        /// Close runs before ShowMenu so the time scale and input are restored when leaving.
        /// </summary>
        private void Leave() => ConfirmDialog.AskLeave(controller, () => { Close(); controller.ShowMenu(); });
    }
}
