/*
 * Shows the panel for a knocked-out player. From it they can call who falls next, call the winning
 * side (or a single winner in free-for-all), spend their once-only ghost powers and trigger
 * cosmetic haunts. Refresh is the entry point: it decides whether the layer is visible and builds
 * a key from everything it draws. It rebuilds the rows only when that key changes; otherwise it
 * just updates the haunt cooldown. Powers that need choices walk a small picker held in picking,
 * whisperTo and whisperPhrase. Stage moves between its steps, and Act plays the finished ghost
 * card through the session and resets the picker.
 */
using System;
using System.Collections.Generic;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>The panel for the fallen: predictions, the side pick and the ghost's powers, all through the normal action paths.</summary>
    internal sealed class BootHillPanel
    {
        private readonly GameController controller;
        private readonly EmoteDirector emotes;
        /// <summary>
        /// Callback run only after a local haunt is accepted by the emote director.
        /// </summary>
        private readonly Action haunted;
        private readonly VisualElement layer;
        private readonly VisualElement nextRow, sideRow, powerRow, hauntRow;
        private readonly Label nextHint, sideHint, tally, powerHint, hauntHint, sub;
        /// <summary>
        /// Built once in the constructor; afterwards only enabled or disabled by RefreshHaunts.
        /// </summary>
        private readonly List<Button> hauntButtons = new List<Button>();
        /// <summary>
        /// Key of the state last drawn by Refresh; setting it to null forces the next Refresh to
        /// rebuild every row.
        /// </summary>
        private string shownKey;

        /// <summary>
        /// Steps of the power picker: Whisper runs WhisperTo, then WhisperWhat, then WhisperAbout,
        /// and ConfirmRoles guards the irreversible role peek.
        /// </summary>
        private enum Pick { None, ChillTarget, WhisperTo, WhisperWhat, WhisperAbout, ConfirmRoles }
        private Pick picking;
        /// <summary>
        /// -1 means that part of the whisper has not been chosen yet.
        /// </summary>
        private int whisperTo = -1, whisperPhrase = -1;
        /// <summary>
        /// Error text from the last rejected ghost card, shown in the power hint until the next
        /// Stage or a successful Act.
        /// </summary>
        private string lastError;

        /// <summary>
        /// Builds the whole layout once. The haunt column and its buttons exist only when an emote
        /// director is given.
        /// </summary>
        public BootHillPanel(VisualElement root, GameController controller, EmoteDirector emotes, Action haunted)
        {
            this.controller = controller;
            this.emotes = emotes;
            this.haunted = haunted;

            layer = UiKit.Layer("BootHill");
            var card = UiKit.Box("dc-panel", "dc-boothill");
            nextRow = UiKit.Box("dc-boothill-row");
            sideRow = UiKit.Box("dc-boothill-row");
            powerRow = UiKit.Box("dc-boothill-row");
            hauntRow = UiKit.Box("dc-boothill-row");
            nextHint = UiKit.Text("", "dc-small", "dc-muted");
            sideHint = UiKit.Text("", "dc-small", "dc-muted");
            tally = UiKit.Text("", "dc-small", "dc-boothill-tally");
            powerHint = UiKit.Text("", "dc-small", "dc-muted");
            hauntHint = UiKit.Text("", "dc-small", "dc-muted");
            sub = UiKit.Text("You're out – but not gone. No roles up here, just your gut.", "dc-small", "dc-muted", "dc-boothill-sub");

            var cols = UiKit.Box("dc-row", "dc-boothill-cols");
            UiKit.With(card, UiKit.With(UiKit.Box("dc-row", "dc-boothill-top"),
                UiKit.Text("BOOT HILL", "dc-boothill-title"), sub, tally), cols);
            cols.Add(UiKit.With(UiKit.Box("dc-boothill-col"),
                UiKit.Text("Who falls next? · one call", "dc-boothill-head"), nextHint, nextRow));
            cols.Add(UiKit.With(UiKit.Box("dc-boothill-col"),
                UiKit.Text("Who wins? · one call", "dc-boothill-head"), sideHint, sideRow));
            cols.Add(UiKit.With(UiKit.Box("dc-boothill-col", "dc-boothill-col--wide"),
                UiKit.Text("Reach back · once each", "dc-boothill-head"), powerHint, powerRow));
            if (emotes != null)
            {
                cols.Add(UiKit.With(UiKit.Box("dc-boothill-col"),
                    UiKit.Text("Haunt the saloon", "dc-boothill-head"), hauntHint, hauntRow));
                for (var n = 0; n < EmoteDirector.Hauntings.Length; n++)
                {
                    // Copies the loop index so each button's closure keeps its own haunt kind;
                    // capturing n directly would give every button the final value of n.
                    var kind = n;
                    var b = UiKit.Button(EmoteDirector.Hauntings[n],
                        () => Haunt(kind), "dc-button--secondary", "dc-button--small", "dc-boothill-chip");
                    hauntButtons.Add(b);
                    hauntRow.Add(b);
                }
            }
            layer.Add(card);
            root.Add(layer);
            // Starts hidden; Refresh alone decides when the panel shows.
            UiKit.Show(layer, false);
        }

        /// <summary>
        /// Read through the controller on every use, so it always reflects the controller's current
        /// BootHill.
        /// </summary>
        private BootHill Hill => controller.BootHill;

        /// <summary>
        /// Any role other than the four listed falls back to the "Outlaw" label.
        /// </summary>
        private static string SideName(Role r) =>
            Loc.T(r == Role.Marshal ? "The law" : r == Role.Bandit ? "Bandits" : r == Role.Red ? "Reds" :
                  r == Role.Blue ? "Blues" : "Outlaw");

        private void Haunt(int kind)
        {
            if (emotes != null && emotes.HauntLocal(kind)) haunted?.Invoke();
        }

        /// <summary>
        /// Encodes the act, phrase and subject into one code and plays it as the ghost's card. With
        /// no session it returns early and leaves the picker as it was. Success or failure, it
        /// clears the picker and forces a redraw so the outcome or error appears.
        /// </summary>
        private void Act(GhostAct act, int target, int phrase = 0, int subject = -1)
        {
            var s = controller.Session;
            if (s == null) return;
            var r = s.PlayCard(Game.GhostUid, target, Game.GhostCode(act, phrase, subject));
            lastError = r.Success ? null : r.Error;
            picking = Pick.None;
            whisperTo = whisperPhrase = -1;
            shownKey = null;
        }

        /// <summary>
        /// Moves to a picker step, drops any old error and forces a rebuild on the next Refresh.
        /// </summary>
        private void Stage(Pick next)
        {
            picking = next;
            lastError = null;
            shownKey = null;
        }

        public void Refresh(bool blocked)
        {
            var v = controller.Session?.View;
            // Hidden while blocked, in the menu, after game over, in the street scene, or when the
            // viewer is not a ghost.
            bool show = !blocked && v != null && controller.CurrentMode != GameController.Mode.Menu &&
                        Hill.IsGhost && v.Phase != Phase.GameOver && !TableInput.InStreet;
            UiKit.Show(layer, show);
            // Hiding also resets the picker, so the panel reopens at the top-level powers.
            if (!show) { shownKey = null; picking = Pick.None; return; }

            var alive = Rules.AliveCount(v.Players);
            var self = v.Self;
            // The key includes every value the rows depend on, plus one character per player: "1"
            // alive, "c" alive and chilled, "0" dead. For example, three players where the first
            // is chilled and the last is dead end in "c10".
            var key = $"{alive}|{Hill.NextPick}|{Hill.NextSettled}|{Hill.SidePick}|{Hill.WinnerPick}|" +
                      $"{Hill.NextCalls}|{picking}|{whisperTo}|{whisperPhrase}|{self.GhostUsed}|{v.Phase}|{lastError}";
            for (var i = 0; i < v.Players.Count; i++) key += v.Players[i].IsAlive ? v.Players[i].Chilled ? "c" : "1" : "0";
            // Nothing changed, so only the haunt cooldown, which ticks on its own, is updated.
            if (key == shownKey) { RefreshHaunts(); return; }
            shownKey = key;

            nextRow.Clear();
            // Next-fall chips appear only while a call is still open, and only for players
            // BootHill allows.
            var open = Hill.NextOpen(v);
            if (open)
                for (var i = 0; i < v.Players.Count; i++)
                    if (Hill.CanPickNext(v, i)) { var id = i; nextRow.Add(UiKit.Button(EventText.Name(id, v),
                        () => { Hill.PickNext(controller.Session.View, id); }, "dc-button--small", "dc-button--secondary", "dc-boothill-chip")); }
            // The call's reward is BootHill.NextFallXp.
            UiKit.SetLabel(nextHint, Hill.NextSettled
                ? Hill.NextCalls > 0 ? Loc.F("Called it: {0} · +{1} XP", EventText.Name(Hill.NextPick, v), BootHill.NextFallXp)
                                     : Loc.F("Missed: it wasn't {0}.", EventText.Name(Hill.NextPick, v))
                : Hill.NextPick >= 0 ? Loc.F("Locked in: {0} · +{1} XP if right", EventText.Name(Hill.NextPick, v), BootHill.NextFallXp)
                : open ? Loc.F("Pick one – you can't change it · +{0} XP if right", BootHill.NextFallXp) : Loc.T("Too late to call it."));

            sideRow.Clear();
            var ffa = v.Config.FreeForAll;
            // In free-for-all, a winner can be called while more than two are alive and none has
            // been called yet. For example, with two left the row stays empty. Team games ask
            // BootHill instead.
            var canSide = ffa ? alive > 2 && !Hill.WinPicked : Hill.CanPickSide(v);
            if (canSide)
            {
                if (ffa)
                {
                    for (var i = 0; i < v.Players.Count; i++)
                        if (Hill.CanPickWinner(v, i)) { var id = i; sideRow.Add(UiKit.Button(EventText.Name(id, v),
                            () => { Hill.PickWinner(controller.Session.View, id); }, "dc-button--small", "dc-button--secondary", "dc-boothill-chip")); }
                }
                else
                    foreach (var side in BootHill.Sides(v.Players.Count, v.Config.TeamDuel))
                    { var s = side; sideRow.Add(UiKit.Button(SideName(s),
                        () => { Hill.PickSide(controller.Session.View, s); }, "dc-button--small", "dc-button--secondary", "dc-boothill-chip")); }
            }
            // Once locked, the payout uses the alive count stored at pick time. The open prompt
            // uses the current count, so its offer shrinks as players fall.
            var locked = Hill.SidePick.HasValue ? SideName(Hill.SidePick.Value)
                       : Hill.WinnerPick >= 0 ? EventText.Name(Hill.WinnerPick, v) : null;
            UiKit.SetLabel(sideHint, locked != null ? Loc.F("Locked in: {0} · +{1} XP if right", locked, BootHill.SideXp(Hill.SideAliveAtPick))
                                     : canSide ? Loc.F("Call it now for +{0} XP – you can't change it, and the fewer left, the less it pays", BootHill.SideXp(alive))
                                     : Loc.T("Too late to call it."));

            BuildPowers(v, self);

            // The tally is empty and hidden until at least one next-fall call has been right.
            UiKit.SetLabel(tally, Hill.NextCalls > 0 ? Loc.F("Called right: {0} (+{1} XP)", Hill.NextCalls, Hill.NextXp) : "");
            UiKit.Show(tally, Hill.NextCalls > 0);
            RefreshHaunts();
        }

        /// <summary>
        /// Fills the power row in one of three modes: the role-peek confirmation, a picker step
        /// with a Back chip, or the top-level power buttons.
        /// </summary>
        private void BuildPowers(PlayerView v, PublicPlayerInfo self)
        {
            powerRow.Clear();
            // Any phase other than Playing disables the three main powers.
            bool busy = v.Phase != Phase.Playing;
            UiKit.SetLabel(sub, self.SawRoles
                ? "Every role shows up here – and no Holy Cross will raise you."
                : "You're out – but not gone. No roles up here, just your gut.");
            if (picking == Pick.ConfirmRoles)
            {
                UiKit.SetLabel(powerHint, "If you look at the roles, nobody can raise you any more – not even with a Holy Cross. Go on?");
                powerRow.Add(Chip("Yes, show the roles", () => Act(GhostAct.SeeRoles, -1), true));
                powerRow.Add(Chip("No", () => Stage(Pick.None)));
                return;
            }
            if (picking != Pick.None)
            {
                switch (picking)
                {
                    case Pick.ChillTarget:
                        UiKit.SetLabel(powerHint, "Cold Breath – whose neck? Their next shot shakes: 2 chambers in 6 it goes wide.");
                        foreach (var p in v.Players)
                            if (p.IsAlive && p.Id != v.ViewerId && !p.Chilled) { var id = p.Id;
                                powerRow.Add(Chip(EventText.Name(id, v), () => Act(GhostAct.ColdBreath, id))); }
                        break;
                    case Pick.WhisperTo:
                        UiKit.SetLabel(powerHint, "Whisper – into whose ear? Only they hear the words.");
                        foreach (var p in v.Players)
                            if (p.IsAlive && p.Id != v.ViewerId) { var id = p.Id;
                                // Choosing the listener advances to the phrase step.
                                powerRow.Add(Chip(EventText.Name(id, v), () => { whisperTo = id; Stage(Pick.WhisperWhat); })); }
                        break;
                    case Pick.WhisperWhat:
                        UiKit.SetLabel(powerHint, Loc.F("Whisper to {0} – what?", EventText.Name(whisperTo, v)));
                        for (var i = 0; i < Game.GhostWhispers.Length; i++) { var phrase = i;
                            powerRow.Add(Chip(Blank(i), () => { whisperPhrase = phrase; Stage(Pick.WhisperAbout); })); }
                        break;
                    case Pick.WhisperAbout:
                        UiKit.SetLabel(powerHint, Loc.F("“{0}” – about whom?", Blank(whisperPhrase)));
                        foreach (var p in v.Players)
                            if (p.IsAlive && p.Id != v.ViewerId && p.Id != whisperTo) { var id = p.Id;
                                powerRow.Add(Chip(EventText.Name(id, v), () => Act(GhostAct.Whisper, whisperTo, whisperPhrase, id))); }
                        break;
                }
                // Back from any step drops the partial whisper and returns to the top-level
                // buttons.
                powerRow.Add(UiKit.Button("Back", () => { whisperTo = whisperPhrase = -1; Stage(Pick.None); }, "dc-button--small", "dc-button--secondary", "dc-boothill-chip"));
                return;
            }

            // Revenge is allowed only when the recorded killer is a valid index and still alive;
            // -1 fails the first check.
            bool revengeOk = self.KilledBy >= 0 && self.KilledBy < v.Players.Count && v.Players[self.KilledBy].IsAlive;
            var btnChill = Chip("Cold Breath", () => Stage(Pick.ChillTarget), true);
            btnChill.SetEnabled(!busy && self.GhostCan(GhostAct.ColdBreath));
            var btnRevenge = Chip(revengeOk ? Loc.F("Revenge on {0}", EventText.Name(self.KilledBy, v)) : "Revenge",
                () => Act(GhostAct.Revenge, self.KilledBy), true);
            btnRevenge.SetEnabled(!busy && revengeOk && self.GhostCan(GhostAct.Revenge));
            var btnWhisper = Chip("Whisper", () => Stage(Pick.WhisperTo), true);
            btnWhisper.SetEnabled(!busy && self.GhostCan(GhostAct.Whisper));
            powerRow.Add(btnChill);
            powerRow.Add(btnRevenge);
            powerRow.Add(btnWhisper);
            // Offered only when the config lets ghosts see roles and the game is not free-for-all.
            // Unlike the other powers, it is not disabled while the table is busy.
            if (v.Config.GhostsSeeRoles && !v.Config.FreeForAll)
            {
                var btnRoles = Chip(self.SawRoles ? "Roles shown" : "See the roles",
                    () => Stage(Pick.ConfirmRoles));
                btnRoles.SetEnabled(self.GhostCan(GhostAct.SeeRoles));
                powerRow.Add(btnRoles);
            }
            // A pending error takes precedence over the busy notice and the default help text.
            UiKit.SetLabel(powerHint, lastError ??
                (busy ? "Wait – the table is in the middle of something."
                      : "Cold Breath: their next shot shakes · Revenge: your killer loses a chamber · Whisper: a word in someone's ear. Used = gone."));
        }

        /// <summary>The whisper with its blank shown as an ellipsis.</summary>
        private static string Blank(int phrase) => Loc.F(Game.GhostWhispers[phrase], "…").Replace("….", "…");

        /// <summary>
        /// Primary chips omit the secondary class; all chips share the small and chip classes.
        /// </summary>
        private static Button Chip(string text, Action onClick, bool primary = false) =>
            primary ? UiKit.Button(text, onClick, "dc-button--small", "dc-boothill-chip")
                    : UiKit.Button(text, onClick, "dc-button--small", "dc-button--secondary", "dc-boothill-chip");

        /// <summary>
        /// Enables the haunt buttons only when the cooldown has run out. The countdown is rounded
        /// up, so 2.3 seconds left reads as 3.
        /// </summary>
        private void RefreshHaunts()
        {
            if (emotes == null) return;
            var wait = emotes.HauntWait;
            foreach (var b in hauntButtons) b.SetEnabled(wait <= 0f);
            UiKit.SetLabel(hauntHint, wait > 0f ? Loc.F("The spirits rest… {0} s", Mathf.CeilToInt(wait))
                                                : Loc.T("Everyone sees it. Changes nothing."));
        }
    }
}
