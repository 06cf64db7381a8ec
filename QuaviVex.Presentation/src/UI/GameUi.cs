/*
 * Builds and drives the game's whole UI Toolkit interface from one UIDocument. OnEnable clears the
 * root, builds every screen and overlay on it, and wires the controller's event streams, the emote
 * events and TableInput's pointer hooks; OnDisable undoes that wiring. Each frame, Update
 * refreshes every screen, closes the menu-only ones once a game is running, and then runs
 * HandleKeys. Keyboard input is routed by priority: the report window first, then Escape closing
 * the topmost open screen, then the emote wheel, then game actions. TableInput calls IsOverUi,
 * PlateUnder and HotbarUnder to learn whether a screen point belongs to the HUD or the table.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;
using QuaviVex.Core;

namespace QuaviVex.Presentation.UI
{
    [RequireComponent(typeof(UIDocument))]
    public class GameUi : MonoBehaviour
    {
        /// <summary>
        /// controller, input, table and viewCamera are used without null checks, so all four must
        /// be assigned in the scene.
        /// </summary>
        [SerializeField] private GameController controller;
        [SerializeField] private TableInput input;
        [SerializeField] private TableView table;
        [SerializeField] private Camera viewCamera;
        /// <summary>
        /// audioDirector, emotes and actions are optional: a null one means no click sound, no
        /// emote wheel and emote events, or no skip hint and Tab skip.
        /// </summary>
        [SerializeField] private AudioDirector audioDirector;
        [SerializeField] private EmoteDirector emotes;
        [SerializeField] private ActionDirector actions;

        private UIDocument document;
        private MenuScreens menus;
        private HudScreen hud;
        private RulesOverlay rules;
        private EmoteWheel wheel;
        private BootHillPanel bootHill;
        private MarketWindow market;
        private PauseMenu pause;
        private SettingsScreen settings;
        private Label skipHint;
        private FirstGameTips tips;
        private ShowdownOverlay showdown;
        private DuelIntroOverlay duelIntro;
        private ProfileCard profileCard;
        private RanksOverlay ranks;
        private ProgressTracker tracker;
        private ProfileScreen profile;
        private WardrobeScreen wardrobe;
        private ProfileStage stage;
        private AchievementsOverlay achievementList;
        private AchievementToast toast;
        private TesterStamp testerStamp;
        private Hotbar hotbar;
        private ReportWindow report;
        private CreditsOverlay credits;

        public void ToggleMarket() { market?.Toggle(); }
        public void OpenRanks() => ranks.Open();
        public void OpenAchievements() => achievementList.Open();
        public void OpenAchievements(AchievementGroup group) => achievementList.Open(group);
        public void PreviewAchievement(string id) => toast.Enqueue(Achievements.Get(id));
        public void OpenProfile()
        {
            // The profile opens only from the main menu; a wardrobe left open is closed first so
            // the two never show together.
            if (controller.CurrentMode != GameController.Mode.Menu) return;
            wardrobe.Close();
            profile.Open();
        }
        public void OpenWardrobe()
        {
            if (controller.CurrentMode != GameController.Mode.Menu) return;
            // keepStage closes the profile without releasing the ProfileStage, which the wardrobe
            // was built on as well.
            profile.Close(keepStage: true);
            wardrobe.Open();
        }
        public void OpenWardrobe(string characterId, CosmeticSlot slot)
        {
            OpenWardrobe();
            wardrobe.Select(characterId, slot);
        }
        private void CloseProfile()
        {
            wardrobe.Close();
            profile.Close();
            profileCard.Invalidate();
        }
        private void BackToProfile()
        {
            wardrobe.Close();
            profile.Open();
        }
        private bool ProfileOpen => profile.IsOpen || wardrobe.IsOpen;
        public bool IsDrawing => showdown != null && showdown.IsDrawing;
        public string CurrentTip => tips?.CurrentId;
        public void OpenCredits() => credits.Open();

        /// <summary>
        /// InGame needs both a non-menu mode and a live session view; the pause menu, hotbar
        /// lookups and skip keys all depend on it.
        /// </summary>
        private bool InGame => controller.CurrentMode != GameController.Mode.Menu
                               && controller.Session?.View != null;

        private void OnEnable()
        {
            document = GetComponent<UIDocument>();
            var root = document.rootVisualElement;
            // A disable and re-enable cycle (see OnLanguageChanged) reaches this point again, so
            // the old elements are removed before everything is rebuilt.
            root.Clear();
            root.AddToClassList("dc-root");
            // The root ignores picks, so empty screen areas pick nothing and IsOverUi treats them
            // as table.
            root.pickingMode = PickingMode.Ignore;
            SettingsScreen.ApplySaved();
            Localization.Init();
            // OnDisable removes this handler, so the rebuild cycle never stacks subscriptions.
            Loc.Changed += OnLanguageChanged;

            hotbar = new Hotbar(root, controller, table, viewCamera);
            hud = new HudScreen(root, controller, input, table, viewCamera,
                OpenRules, emotes != null ? () => wheel.Open(trigger: false) : null);
            skipHint = UiKit.Text("Tab = skip the scene", "dc-skip-hint");
            skipHint.pickingMode = PickingMode.Ignore;
            root.Add(skipHint);
            tips = new FirstGameTips(root, controller, table);
            showdown = new ShowdownOverlay(root);
            duelIntro = new DuelIntroOverlay(root);
            if (emotes != null)
                wheel = new EmoteWheel(root, EmoteDirector.Phrases, i =>
                {
                    if (emotes.SayLocal(i)) tracker?.Said();
                });
            bootHill = new BootHillPanel(root, controller, emotes, () => tracker?.Haunted());
            market = new MarketWindow(root, controller);
            // This is assigned only after market exists, because a method group needs a non-null
            // instance at the moment it is created.
            hud.OpenMarket = market.Toggle;
            menus = new MenuScreens(root, controller,
                OpenRules, audioDirector, OpenSettings, OpenReport,
                () => credits.Open());
            profileCard = new ProfileCard(root, () => ranks.Open(), OpenProfile);
            // The stage may be absent, in which case the profile and wardrobe get a null stage.
            stage = Object.FindAnyObjectByType<ProfileStage>();
            if (stage != null) stage.IsOverUi = IsOverUi;
            profile = new ProfileScreen(root, stage, OpenWardrobe, () => ranks.Open(),
                () => achievementList.Open(), CloseProfile);
            wardrobe = new WardrobeScreen(root, stage, BackToProfile);
            pause = new PauseMenu(root, controller, input, OpenSettings, OpenRules, OpenReport);
            // The dialog is not stored; HandleKeys reaches it through the static IsOpen and Cancel
            // members.
            new ConfirmDialog(root);
            rules = new RulesOverlay(root);
            settings = new SettingsScreen(root, audioDirector, input,
                () => controller.CurrentMode == GameController.Mode.Menu);
            report = new ReportWindow(root, controller);
            credits = new CreditsOverlay(root);
            ranks = new RanksOverlay(root);
            achievementList = new AchievementsOverlay(root);
            toast = new AchievementToast(root);
            // The stamp may be null, so Update refreshes it with a null-conditional call.
            testerStamp = TesterStamp.CreateIfTester(root, controller);
            tracker = new ProgressTracker(controller);

            // Trickle-down delivers the click to the root before it reaches its target. Any click
            // landing on a Button or inside one plays the sound, including clicks on a Button's
            // child label.
            root.RegisterCallback<ClickEvent>(e =>
            {
                if (audioDirector == null || e.target is not VisualElement ve) return;
                if (ve is Button || ve.GetFirstAncestorOfType<Button>() != null)
                    audioDirector.PlayClick();
            }, TrickleDown.TrickleDown);

            // These three hooks are cleared in OnDisable, so TableInput never calls into a
            // disabled UI.
            input.IsOverHud = IsOverUi;
            input.PlateUnderPointer = PlateUnder;
            input.HotbarUnderPointer = HotbarUnder;
            // Multicast handlers run in subscription order: the HUD log first, then the showdown,
            // then the progress tracker.
            controller.EventsReceived += hud.AddEvents;
            controller.EventsReceived += ShowdownEvents;
            controller.EventsReceived += tracker.OnEvents;
            if (emotes != null)
            {
                emotes.Emoted += ShowEmote;
                emotes.GhostSaid += ShowGhostTalk;
            }
            controller.BootHill.CalledFall += OnCalledFall;
        }
        /// <summary>
        /// Ghost lines come from GhostPhrases and skip the hogtie check that ShowEmote applies.
        /// </summary>
        private void ShowGhostTalk(int playerId, int phrase)
            => hud.ShowEmote(playerId, EmoteDirector.GhostPhrases[phrase], ghost: true);

        private void OnCalledFall(int fallen)
        {
            var view = controller.Session?.View;
            // With no session view, names can't be resolved, so the log line is dropped.
            if (view == null) return;
            // The XP is the next-fall reward.
            hud.AddLogLine("<color=#a9b7c4>" + Loc.T("Boot Hill") + "</color> · "
                           + Loc.F("You called it: {0} fell.", EventText.Name(fallen, view))
                           + $" <color=#e8c46a>+{BootHill.NextFallXp} XP</color>");
        }

        private void ShowdownEvents(IReadOnlyList<GameEvent> events)
            => showdown.AddEvents(events, controller.Session?.View);

        private void OnLanguageChanged()
        {
            // Rebuild the menus so their static labels re-read the table.
            if (!isActiveAndEnabled) return;
            // Disabling runs OnDisable, which unsubscribes and detaches. Enabling then runs
            // OnEnable, which clears the root and builds every screen anew in the current
            // language.
            enabled = false;
            enabled = true;
            // The rebuilt SettingsScreen starts closed, so it is opened again.
            settings.Open();
        }

        private void OnDisable()
        {
            Loc.Changed -= OnLanguageChanged;
            controller.EventsReceived -= hud.AddEvents;
            controller.EventsReceived -= ShowdownEvents;
            controller.EventsReceived -= tracker.OnEvents;
            hud.Detach();
            toast.Detach();
            if (emotes != null)
            {
                emotes.Emoted -= ShowEmote;
                emotes.GhostSaid -= ShowGhostTalk;
            }
            controller.BootHill.CalledFall -= OnCalledFall;
            input.IsOverHud = null;
            input.PlateUnderPointer = null;
            input.HotbarUnderPointer = null;
        }

        /// A viewport mouse point (GUI coordinates, top-left origin) to the plate
        /// under it; TableInput uses this to know where a drop landed.
        private int PlateUnder(Vector2 guiPoint)
        {
            var panel = document != null ? document.rootVisualElement?.panel : null;
            // Outside a game, or before the panel exists, this returns -1, meaning no plate. The
            // GUI point is converted into panel space before the HUD lookup.
            return panel != null && InGame ? hud.PlateAt(RuntimePanelUtils.ScreenToPanel(panel, guiPoint)) : -1;
        }

        /// The card on the hotbar under a mouse point: TableInput uses this to pick
        /// up your own hand from the HUD instead of the world.
        private CardView HotbarUnder(Vector2 guiPoint)
        {
            var panel = document != null ? document.rootVisualElement?.panel : null;
            return panel != null && InGame ? hotbar.ItemAt(RuntimePanelUtils.ScreenToPanel(panel, guiPoint)) : null;
        }

        private void OpenRules() => rules.Open();
        public void OpenGuideLesson(int lesson) => rules.OpenLesson(lesson);
        public void OpenItemGuide() => rules.OpenItems();
        private void OpenSettings() => settings.Open();
        private void OpenReport() => report.Open(BugReport.Kind.Bug);
        public void OpenReportWindow() => report.Open(BugReport.Kind.Bug);
        public void TogglePause()
        {
            // Closing works in any mode; opening needs a running game.
            if (pause.IsOpen) pause.Close();
            else if (InGame) pause.Open();
        }
        public void OpenSettingsScreen() => settings.Open();
        public void CloseSettingsScreen() => settings.Close();
        public void OpenEmoteWheel() => wheel?.Open();

        private void ShowEmote(int playerId, int phrase)
        {
            var view = controller.Session?.View;
            // The seat is bounds-checked before indexing. Only a living player who is hogtied
            // (gagged) is muffled.
            var muffled = view != null && playerId >= 0 && playerId < view.Players.Count
                          && view.Players[playerId].IsAlive && Rules.HasEquipment(view.Players[playerId], CardEffect.Jail);
            // Example: a hogtied player 2 saying phrase 3 gives (2 + 3) % 4 = 1, so "Mmph-mmph!"
            // is shown. Different phrases from the same seat rotate through the muffled lines.
            hud.ShowEmote(playerId, muffled
                ? Muffled[(playerId + phrase) % Muffled.Length]
                : EmoteDirector.Phrases[phrase]);
        }

        // ---- Dev: console commands -------------------------------------------
        public void PreviewHurt() => hud?.FlashHurt();
        /// <summary>
        /// Both dev hooks tolerate a disabled UI whose hud was never built.
        /// </summary>
        public void CycleGuess(int playerId) => hud?.CycleGuess(playerId);

        // ------------------------------------------------------------------ Loop

        private void Update()
        {
            var inMenu = controller.CurrentMode == GameController.Mode.Menu;
            // Leaving the menu force-closes the profile and wardrobe, since both open only from
            // the menu.
            if (ProfileOpen && !inMenu) CloseProfile();
            menus.Refresh(ProfileOpen);
            // The profile card shows only on the bare menu, with no profile, rules, settings,
            // ranks or achievements screen on top of it.
            profileCard.Refresh(inMenu && !ProfileOpen && !rules.IsOpen && !settings.IsOpen
                                && !ranks.IsOpen && !achievementList.IsOpen);
            if (ranks.IsOpen && !inMenu) ranks.Close();
            if (achievementList.IsOpen && !inMenu) achievementList.Close();
            toast.Refresh();
            hotbar.Refresh();
            hud.Refresh();
            // The Boot Hill panel, the market and the tips receive the same flag, true while any
            // blocking screen or a showdown draw is up.
            bootHill.Refresh(pause.IsOpen || settings.IsOpen || rules.IsOpen || showdown.IsDrawing);
            market.Refresh(pause.IsOpen || settings.IsOpen || rules.IsOpen || showdown.IsDrawing);
            // A ghost gets Boot Hill's phrases on the wheel, the living the usual quips.
            if (wheel != null && emotes != null && !wheel.IsOpen)
                wheel.SetPhrases(
                    emotes.LocalIsGhost ? EmoteDirector.GhostPhrases : EmoteDirector.Phrases,
                    emotes.LocalIsGhost ? "Boot Hill" : "Quips");
            testerStamp?.Refresh();
            // When a game ends or the view disappears, the pause menu closes by itself.
            if (pause.IsOpen && !InGame) pause.Close();
            // The Tab hint shows only while an ActionDirector scene is busy and the game isn't
            // paused.
            UiKit.Show(skipHint, InGame && !pause.IsOpen && actions != null && actions.IsBusy);
            // Passing a null session while paused or outside a game lets the showdown overlay
            // stand down.
            showdown.Refresh(InGame && !pause.IsOpen ? controller.Session : null, actions);
            duelIntro.Refresh();
            tips.Refresh(pause.IsOpen || settings.IsOpen || rules.IsOpen || showdown.IsDrawing);
            // Keys are read last, after every screen has refreshed its open state for this frame.
            HandleKeys();
        }

        /// <summary>True when a screen point lies over the HUD rather than the table.</summary>
        public bool IsOverUi(Vector2 guiPoint)
        {
            var panel = document != null ? document.rootVisualElement?.panel : null;
            if (panel == null) return false;
            // Pick returns the topmost element that accepts picks. It returns null over empty root
            // space, because the root and the decorative labels ignore picking.
            var picked = panel.Pick(RuntimePanelUtils.ScreenToPanel(panel, guiPoint));
            // A point inside a player plate still counts as the table.
            return picked != null && !hud.IsInPlate(picked);
        }

        private void HandleKeys()
        {
            var kb = Keyboard.current;
            if (kb == null) return;
            // An open report window takes the keyboard: only Escape works, and it closes the
            // window.
            if (report.IsOpen)
            {
                if (kb.escapeKey.wasPressedThisFrame) report.Close();
                return;
            }
            if (kb.f1Key.wasPressedThisFrame) rules.Toggle();
            if (kb.escapeKey.wasPressedThisFrame)
            {
                // Escape closes only the topmost screen, in this order, and falls back to toggling
                // pause when nothing is open. The return below keeps it from also triggering game
                // keys in the same frame.
                if (ConfirmDialog.IsOpen) ConfirmDialog.Cancel();
                else if (settings.IsOpen) settings.Close();
                else if (credits.IsOpen) credits.Close();
                else if (ranks.IsOpen) ranks.Close();
                else if (achievementList.IsOpen) achievementList.Close();
                else if (rules.IsOpen) rules.Close();
                else if (wardrobe.IsOpen) BackToProfile();
                else if (profile.IsOpen) CloseProfile();
                else if (wheel != null && wheel.IsOpen) wheel.Close();
                else if (market.IsOpen) market.Close();
                else TogglePause();
                return;
            }
            // Pause and settings block every game key below.
            if (pause.IsOpen || settings.IsOpen) return;
            // The skip-all key: every scene that asked for Tab skips at once.
            if (kb.tabKey.wasPressedThisFrame && actions != null && InGame)
                actions.SkipAll();
            var session = controller.Session;
            var view = session?.View;
            // Without a view, with the rules open, or in the menu, game keys do nothing and a
            // leftover open wheel is closed.
            if (view == null || rules.IsOpen || controller.CurrentMode == GameController.Mode.Menu)
            {
                if (wheel != null && wheel.IsOpen) wheel.Close();
                return;
            }
            // The wheel owns the number keys while it is open.
            if (HandleWheel(kb)) return;
            if (view.Phase == Phase.CharacterSelection)
            {
                // Only as many digits as there are offers are checked; an offer of two characters
                // leaves key 3 inert.
                KeyControl[] digits = { kb.digit1Key, kb.digit2Key, kb.digit3Key };
                for (int i = 0; i < digits.Length && i < view.OwnOffer.Count; i++)
                    if (digits[i].wasPressedThisFrame) session.ChooseCharacter(view.OwnOffer[i].Id);
            }
            // F accuses the seat under the pointer, turning again to correct a slip.
            if (kb.fKey.wasPressedThisFrame && view.Phase != Phase.GameOver && input.HoveredPlayer >= 0)
                hud.CycleGuess(input.HoveredPlayer);
            bool mine = view.IsMyTurn;
            // R fires the table's Colt. Other plays live in the hotbar: drag a
            // card onto the felt and it plays, no key binding needed.
            if (mine && kb.rKey.wasPressedThisFrame) input.ToggleFire();
            // Accuse and sleeve need the Playing phase but not the player's own turn, while fire
            // and cut loose need their turn.
            if (view.Phase == Phase.Playing && kb.aKey.wasPressedThisFrame) input.ToggleAccuse();
            if (view.Phase == Phase.Playing && kb.sKey.wasPressedThisFrame) input.ToggleSleeve();
            if (mine && kb.cKey.wasPressedThisFrame) input.ToggleCutLoose();
            // M toggles the market in any phase except character selection.
            if (kb.mKey.wasPressedThisFrame && view.Phase != Phase.CharacterSelection) market.Toggle();
            if (mine)
            {
                // Space and Enter both end the turn, clearing TableInput's message first.
                if (kb.spaceKey.wasPressedThisFrame || kb.enterKey.wasPressedThisFrame)
                {
                    input.ClearMessage();
                    session.EndTurn();
                }
            }
        }

        private bool HandleWheel(Keyboard kb)
        {
            // Without a wheel, false lets HandleKeys carry on with the game keys.
            if (wheel == null) return false;
            var mouse = Mouse.current;
            if (!wheel.IsOpen)
            {
                if (!kb.tKey.wasPressedThisFrame) return false;
                // trigger: true marks the wheel as opened by the key, which the hold-and-release
                // handling below depends on.
                wheel.Open(trigger: true);
                return true;
            }
            // Hold-and-release: the cursor tracks the mouse while T is down, and
            // letting go of it sends the highlighted line.
            if (wheel.HeldByKey)
            {
                if (mouse != null) wheel.Track(mouse.position.ReadValue());
                // Releasing also fires when T is no longer held, so the wheel still sends its line
                // if the release event itself is not seen.
                if (kb.tKey.wasReleasedThisFrame || !kb.tKey.isPressed) wheel.Release();
            }
            if (kb.escapeKey.wasPressedThisFrame) { wheel.Close(); return true; }
            // Keys 1 to 9 map to indexes 0 to 8 and key 0 maps to index 9; only the first pressed
            // digit counts.
            KeyControl[] digits = { kb.digit1Key, kb.digit2Key, kb.digit3Key, kb.digit4Key, kb.digit5Key,
                                    kb.digit6Key, kb.digit7Key, kb.digit8Key, kb.digit9Key, kb.digit0Key };
            for (int i = 0; i < digits.Length; i++)
                if (digits[i].wasPressedThisFrame) { wheel.Pick(i); break; }
            // Returning true whenever the wheel is open keeps every other key from acting while it
            // is up.
            return true;
        }

        /// What an emote turns into when the speaker is hogtied (gagged).
        private static readonly string[] Muffled = { "Mmmph!", "Mmph-mmph!", "MMMPH!!", "Mm-mmmph…" };
    }

}
