/*
 * Draws the in-game overlay that sits over the 3D table, all built from UI Toolkit elements under
 * one layer. That overlay holds the banner, event log, own-player panel, action buttons, character
 * and answer prompts, per-player nameplates, speech bubbles, attack arrow, toasts, ghost whispers
 * and the end-of-match screen. The constructor builds every fixed element once and hides the
 * layer. Refresh is then called repeatedly: it reads the session's PlayerView and runs one
 * Refresh* step per area. AddEvents, ShowEmote and notices push lines into a shared log list and
 * feed a MatchStory that the end screen reads. Per-game state (log, plates, bubbles, guesses,
 * arrow, serials) is cleared by Reset whenever the session object or the controller's game number
 * changes.
 */
using System.Collections.Generic;
using System.Linq;
using QuaviVex.Core;
using QuaviVex.Core.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// Owns no game rules; every button forwards to the session or to TableInput, and every label
    /// is recomputed from the current PlayerView on each Refresh.
    /// </summary>
    internal sealed class HudScreen
    {
        /// <summary>Colors for seats, nameplates, hit bubbles and the table call-outs — the same player, the same color, everywhere.</summary>
        private static readonly Color[] PlayerColors =
        {
            new Color32(255, 123, 107, 255),
            new Color32(107, 198, 255, 255),
            new Color32(155, 227, 107, 255),
            new Color32(211, 139, 255, 255),
            new Color32(255, 179, 71, 255),
            new Color32(94, 224, 200, 255),
            new Color32(255, 143, 208, 255),
        };
        /// <summary>
        /// The viewer is always drawn in this one color instead of a palette entry, so their
        /// bubbles and arrows never share a hue with an opponent.
        /// </summary>
        private static readonly Color SelfColor = new(1f, 0.97f, 0.9f);

        /// <summary>
        /// Order of the F-key guess cycle in normal games; CycleGuess steps through it by index and
        /// clears the guess after the last entry.
        /// </summary>
        private static readonly Role[] GuessCycle = { Role.Bandit, Role.Ranger, Role.Drifter };
        /// <summary>
        /// Team-duel games only have two sides to suspect, so CycleGuess swaps in this shorter
        /// cycle.
        /// </summary>
        private static readonly Role[] TeamGuessCycle = { Role.Red, Role.Blue };

        /// <summary>
        /// The log keeps at most this many lines; RebuildLog drops the oldest ones first once the
        /// list grows past it.
        /// </summary>
        private const int LogLines = 120;
        /// <summary>
        /// Toast, bubble and whisper lifetimes are in seconds of Time.unscaledTime, so they keep
        /// counting even when the game's time scale is zero.
        /// </summary>
        private const float ToastSeconds = 3.2f;
        private const float BubbleSeconds = 3.2f;
        private const float WhisperSeconds = 6f;

        /// <summary>
        /// One nameplate per opponent, created lazily by CreatePlate and kept in the plates
        /// dictionary until Reset removes them all.
        /// </summary>
        private sealed class Plate
        {
            public VisualElement Root;
            public VisualElement Stripe;
            public Label Name, Character, Role, Info, Equipment;
            public Label Level, Title;
            public VisualElement Life, Rank;
            /// <summary>
            /// Last profile object rendered on this plate; RefreshNameplates compares by reference
            /// and rebuilds rank, level and title only when it changes.
            /// </summary>
            public PublicProfile Shown;
            /// <summary>
            /// Stays -1 until RefreshNameplates binds the plate to a player; PlateAt and the bio
            /// hook treat a negative id as "no player".
            /// </summary>
            public int PlayerId = -1;
        }

        /// <summary>
        /// One speech bubble; Until is the unscaled time at which RefreshBubbles removes it.
        /// </summary>
        private sealed class Bubble
        {
            public int Player;
            public Label Label;
            public float Until;
        }

        private readonly GameController controller;
        private readonly TableInput input;
        private readonly TableView table;
        private readonly Camera viewCamera;

        private readonly VisualElement layer;
        private readonly Label bannerTitle;
        private readonly Label bannerText;
        private readonly VisualElement banner;

        private readonly Label ownName;
        private readonly Label ownRole;
        private readonly Label ownCharacter;
        private readonly Label ownGoal;
        private readonly Label ownAbility;
        private readonly Label ownInfo;
        private readonly Label ownStatus;
        private readonly VisualElement ownPanel;
        private readonly VisualElement ownLife;

        private readonly Label actionHint;
        private readonly Button endTurn;
        private readonly Button fire;
        private readonly Button sleeve;
        private readonly Button accuse;
        private readonly Button cutLoose;
        private readonly VisualElement cutRow;
        private VisualElement actionsPanel;
        private Button peddler;
        /// <summary>
        /// Set by the owner of this screen; the Peddler button invokes it with a null check, so
        /// leaving it unset makes the button do nothing.
        /// </summary>
        public System.Action OpenMarket;

        private readonly VisualElement logPanel;
        private readonly VisualElement logLinesBox;
        private readonly ScrollView logScroll;
        private readonly Button logToggle;
        /// <summary>
        /// Rich-text log lines, oldest first; the ScrollView content is rebuilt from this list
        /// every time a line is added.
        /// </summary>
        private readonly List<string> log = new();
        /// <summary>
        /// How many of the newest log lines get the "new" highlight on the next rebuild.
        /// </summary>
        private int freshLines;
        private bool logOpen = true;

        private readonly VisualElement plateLayer;
        /// <summary>
        /// Keyed by player id; lets a plate survive between refreshes so its profile cache and
        /// hover state stay in place.
        /// </summary>
        private readonly Dictionary<int, Plate> plates = new();

        private readonly VisualElement choosePrompt;
        private readonly VisualElement chooseRow;
        private readonly Label chooseWaiting;
        /// <summary>
        /// Comma-joined ids of the character offer currently shown as buttons; null forces the
        /// buttons to be rebuilt.
        /// </summary>
        private string shownOffer;

        private readonly VisualElement answerPrompt;
        private readonly Label answerText;
        private readonly Label answerHint;
        private readonly Button takeHit;
        private readonly Button dropChamber;
        /// <summary>
        /// The value the "Drop a chamber" button sends to Respond; RefreshPrompts swaps it for the
        /// bribe or duel answer depending on the pending request.
        /// </summary>
        private int choiceAnswer = Game.DropChamber;

        private readonly Label infoPrompt;
        private readonly Label toast;
        private readonly ActionCaptions captions;

        private readonly VisualElement gameOverLayer;
        private readonly Label resultTitle;
        private readonly Label resultWinner;
        private readonly Label resultReason;
        private readonly VisualElement resultPlayers;
        private readonly ScrollView resultStory;
        private readonly Button resultPrimary;
        private readonly Label resultWait;
        private Button statsButton;
        private bool showStats;
        private PlayerView storyView;
        /// <summary>
        /// Accumulates every event passed to AddEvents across the whole game; the end screen reads
        /// awards, moments and per-player stats from it.
        /// </summary>
        private readonly MatchStory story = new();

        private readonly Label matchCounter;
        private readonly VisualElement arrowLayer;
        private readonly VisualElement hurtOverlay;
        private float hurt;
        private readonly MatchXpPanel matchXp;

        private int arrowFrom = -1;
        private int arrowTo = -1;
        private float arrowStart;
        private float arrowUntil;
        private Vector2 arrowA;
        private Vector2 arrowB;
        private Color arrowColor;

        private IGameSession session;
        /// <summary>
        /// -1 so the first Refresh with a game always differs from the controller's game number and
        /// triggers Reset.
        /// </summary>
        private int shownGame = -1;
        private string lastInputMessage;
        private int lastErrorSerial;
        /// <summary>
        /// Serials rather than text alone let the same message or error be toasted again when it
        /// repeats.
        /// </summary>
        private int lastMessageSerial;
        private float toastUntil;
        private float matchStart;
        private float matchSeconds;
        private bool gameOverFilled;
        /// <summary>
        /// The network client whose NoticeReceived event is currently subscribed; BindNotices
        /// compares against it to move the subscription.
        /// </summary>
        private RemoteClient noticeClient;

        /// <summary>
        /// Purely local suspicions set with F; they only change nameplate badges and are never sent
        /// to the session.
        /// </summary>
        private readonly Dictionary<int, Role> guesses = new();
        private readonly List<Bubble> bubbles = new();

        private VisualElement whisperBox;
        private Label whisperFrom;
        private Label whisperWords;
        private float whisperUntil;

        /// <summary>
        /// Always reads the controller's current session, unlike the session field, which holds the
        /// session seen at the last Reset.
        /// </summary>
        private IGameSession Session => controller.Session;

        /// <summary>
        /// Opponents map onto the palette with a double modulo so any id, even a negative one,
        /// lands in range: id 9 gives 9 % 7 = 2 and picks the third entry, while id -1 gives (-1 +
        /// 7) % 7 = 6 and picks the last entry.
        /// </summary>
        private static Color ColorOf(int playerId, PlayerView view)
            => playerId == view.ViewerId ? SelfColor : PlayerColors[((playerId % PlayerColors.Length) + PlayerColors.Length) % PlayerColors.Length];

        // ---- character bios: a tooltip with the fiction, everywhere a character's name appears ------
        private VisualElement bioTip;
        /// <summary>
        /// One shared tooltip serves every hooked badge; it is moved and refilled on each pointer
        /// enter.
        /// </summary>
        private Label bioTitle, bioText, bioAbility;

        private void BuildBioTip()
        {
            // The tip is added to the HUD layer hidden, and its picking is ignored so the tooltip
            // under the pointer cannot itself trigger leave events.
            bioTitle = UiKit.Text("", "dc-h3");
            bioText = UiKit.Text("", "dc-text");
            bioAbility = UiKit.Text("", "dc-ability");
            bioTip = UiKit.Box("dc-panel", "dc-panel--solid", "dc-bio").With(bioTitle, bioText, bioAbility);
            UiKit.IgnorePicking(bioTip);
            layer.Add(bioTip);
            UiKit.Show(bioTip, false);
        }

        private void HookBio(VisualElement badge, System.Func<CharacterDef> who)
        {
            // The badge must receive pointer events for the enter and leave callbacks to fire,
            // even when its parent ignores picking.
            badge.pickingMode = PickingMode.Position;
            badge.RegisterCallback<PointerEnterEvent>(_ =>
            {
                // The character is looked up at hover time, so a reused badge always describes
                // whoever it shows now; a null character leaves the tip as it was.
                var ch = who();
                if (ch == null)
                {
                    return;
                }
                UiKit.SetLabel(bioTitle, ch.Name);
                UiKit.SetLabel(bioText, CharacterBios.Bio(ch.Id));
                UiKit.SetLabel(bioAbility, "Ability: " + ch.Text);
                Vector2 p = layer.WorldToLocal(badge.worldBound.position);
                // Left edge sits 20 px left of the badge but inside an 8 px margin and 340 px from
                // the right; on a 1000 px layer a badge at x 990 gives 970, clamped to 660. The
                // inner Max keeps the upper bound at least 8 when the layer is narrower than 348
                // px.
                bioTip.style.left = Mathf.Clamp(p.x - 20f, 8f, Mathf.Max(8f, layer.layout.width - 340f));
                // Badges in the upper half get the tip below them, others above; the unused edge
                // is set to Auto so a value from the previous hover does not stretch the tip.
                bool below = p.y < layer.layout.height * 0.5f;
                bioTip.style.top = below ? p.y + badge.worldBound.height + 6f : StyleKeyword.Auto;
                bioTip.style.bottom = below ? StyleKeyword.Auto : layer.layout.height - p.y + 6f;
                UiKit.Show(bioTip, true);
            });
            badge.RegisterCallback<PointerLeaveEvent>(_ => UiKit.Show(bioTip, false));
        }

        public HudScreen(VisualElement root, GameController controller, TableInput input, TableView table, Camera viewCamera, System.Action openRules, System.Action openEmotes = null)
        {
            this.controller = controller;
            this.input = input;
            this.table = table;
            this.viewCamera = viewCamera;

            // Children are added in drawing order: hurt overlay, arrow and nameplates first, then
            // the panels above them, and the game-over layer last so it covers everything.
            layer = UiKit.Layer("Hud");
            root.Add(layer);

            hurtOverlay = UiKit.Layer("Hurt");
            hurtOverlay.AddToClassList("dc-hurt");
            hurtOverlay.style.opacity = 0f;
            for (int i = 1; i <= 3; i++)
            {
                var ring = UiKit.Box("dc-hurt-ring", "dc-hurt-ring--" + i);
                ring.pickingMode = PickingMode.Ignore; // never blocks clicks
                hurtOverlay.Add(ring);
            }
            layer.Add(hurtOverlay);

            arrowLayer = UiKit.Layer("AttackArrow");
            arrowLayer.generateVisualContent += DrawArrow;
            layer.Add(arrowLayer);

            plateLayer = UiKit.Layer("Nameplates");
            layer.Add(plateLayer);

            // Banner
            bannerTitle = UiKit.Text("", "dc-banner-title");
            // The banner text holds the phase line and, in network games, the turn clock added by
            // RefreshBanner.
            bannerText = UiKit.Text("", "dc-banner-text");
            banner = UiKit.Box("dc-panel", "dc-banner").With(bannerTitle, bannerText);
            layer.Add(banner);
            // Leave + rules
            var topRight = UiKit.Box("dc-corner-buttons").With(
                UiKit.Button("Leave game", () => ConfirmDialog.AskLeave(controller, controller.ShowMenu), "dc-button--secondary", "dc-button--small"),
                UiKit.Button("How to play (F1)", openRules, "dc-button--secondary", "dc-button--small"));
            // The Quips button exists only when the caller passes an emote opener.
            if (openEmotes != null)
            {
                topRight.Add(UiKit.Button("Quips (T)", openEmotes, "dc-button--secondary", "dc-button--small"));
            }
            matchCounter = UiKit.Text("", "dc-match-counter");
            matchCounter.pickingMode = PickingMode.Ignore;
            topRight.Add(matchCounter);
            layer.Add(topRight);

            // Event log
            logScroll = new ScrollView(ScrollViewMode.Vertical);
            // logLinesBox is the ScrollView itself, so ToggleLog hides the whole scroll area while
            // the header row with the toggle button stays visible.
            logScroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            logScroll.AddToClassList("dc-log-scroll");
            logLinesBox = logScroll;
            logToggle = UiKit.Button("Hide", ToggleLog, "dc-button--secondary", "dc-button--small");
            logPanel = UiKit.Box("dc-panel", "dc-log").With(
                UiKit.Box("dc-row").With(UiKit.Text("Events", "dc-h2", "dc-grow"), logToggle),
                logLinesBox);
            layer.Add(logPanel);

            // Own panel
            ownName = UiKit.Text("", "dc-h2");
            // Labels of the own-player panel are filled by RefreshOwn on every refresh; the panel
            // is hidden during the street draw.
            ownRole = UiKit.Text("", "dc-badge");
            ownCharacter = UiKit.Text("", "dc-badge");
            ownGoal = UiKit.Text("", "dc-small");
            ownAbility = UiKit.Text("", "dc-ability");
            ownInfo = UiKit.Text("", "dc-text");
            ownStatus = UiKit.Text("", "dc-small");
            ownLife = UiKit.Box("dc-pips");
            ownPanel = UiKit.Box("dc-panel", "dc-own").With(ownName, ownLife, UiKit.Box("dc-row").With(ownRole, ownCharacter), ownGoal, ownAbility, ownInfo, ownStatus);
            layer.Add(ownPanel);

            // Actions
            actionHint = UiKit.Text("", "dc-small");
            // Each button forwards to the session or toggles an input mode; RefreshActions
            // enables, disables and relabels them from the current view.
            endTurn = UiKit.Button("End turn", () => Session?.EndTurn());
            fire = UiKit.Button("Fire (R)", () => input.ToggleFire());
            sleeve = UiKit.Button("Sleeve (S)", () => input.ToggleSleeve());
            accuse = UiKit.Button("Accuse (A)", () => input.ToggleAccuse());
            cutLoose = UiKit.Button("Cut loose (C)", () => input.ToggleCutLoose());
            cutRow = UiKit.Box("dc-row").With(cutLoose);
            peddler = UiKit.Button("Peddler (M)", () => OpenMarket?.Invoke(), "dc-button--secondary", "dc-button--small");
            actionsPanel = UiKit.Box("dc-panel", "dc-actions").With(
                actionHint,
                UiKit.Box("dc-row").With(fire, endTurn),
                UiKit.Box("dc-row").With(sleeve, accuse),
                cutRow,
                UiKit.Box("dc-row").With(peddler));
            layer.Add(actionsPanel);

            // Character picking
            chooseRow = UiKit.Box("dc-stance-row");
            // The prompt is pinned near the bottom with 22 percent side margins; RefreshPrompts
            // fills chooseRow with one button per offered character.
            chooseWaiting = UiKit.Text("", "dc-text", "dc-muted");
            choosePrompt = UiKit.Box("dc-panel", "dc-prompt").With(UiKit.Text("Choose your character", "dc-h2"), chooseRow, chooseWaiting);
            choosePrompt.style.bottom = 260;
            choosePrompt.style.top = StyleKeyword.Auto;
            choosePrompt.style.left = Length.Percent(22);
            choosePrompt.style.right = Length.Percent(22);
            layer.Add(choosePrompt);

            // Answer prompt
            answerText = UiKit.Text("", "dc-h2");
            // Take the hit answers with null, while the second button answers with whatever
            // choiceAnswer holds when it is clicked.
            answerHint = UiKit.Text("", "dc-small");
            answerText.style.whiteSpace = WhiteSpace.Normal;
            answerText.style.unityTextAlign = TextAnchor.MiddleCenter;
            takeHit = UiKit.Button("Take the hit", () => Session?.Respond(null), "dc-button--secondary");
            dropChamber = UiKit.Button("Drop a chamber", () => Session?.Respond(choiceAnswer));
            answerPrompt = UiKit.Box("dc-panel", "dc-prompt").With(answerText, answerHint,
                UiKit.Box("dc-row").With(dropChamber, takeHit));
            layer.Add(answerPrompt);

            // Info prompt (target selection / card preview)
            infoPrompt = UiKit.Text("", "dc-panel", "dc-prompt", "dc-text");
            // The info prompt ignores picking so it never blocks clicks on the table while it
            // shows target hints or a card preview.
            infoPrompt.style.unityTextAlign = TextAnchor.MiddleCenter;
            infoPrompt.pickingMode = PickingMode.Ignore;
            layer.Add(infoPrompt);

            // Toast
            toast = UiKit.Text("", "dc-toast");
            // ActionCaptions gets the layer to draw its call-outs into; the bio tip is built here
            // and then hooked to the own character badge, which reads the viewer's character at
            // hover time.
            toast.pickingMode = PickingMode.Ignore;
            layer.Add(toast);
            captions = new ActionCaptions(layer);
            BuildBioTip();
            HookBio(ownCharacter, () => Session?.View?.Self?.Character);

            // Game over
            resultTitle = UiKit.Text("", "dc-result-title");
            // The game-over panel is filled once per game by RefreshGameOver; its layer picks
            // pointer events so clicks do not reach the table beneath it.
            resultWinner = UiKit.Text("", "dc-h2");
            resultWinner.style.unityTextAlign = TextAnchor.MiddleCenter;
            resultReason = UiKit.Text("", "dc-text");
            resultReason.style.unityTextAlign = TextAnchor.MiddleCenter;
            resultPlayers = UiKit.Box();
            resultStory = new ScrollView(ScrollViewMode.Vertical);
            resultStory.AddToClassList("dc-story");
            resultPrimary = UiKit.Button("Rematch", () => controller.NewGame());
            resultWait = UiKit.Text("The host can start a rematch – just wait.", "dc-small");
            var mainMenu = UiKit.Button("Main menu", () => ConfirmDialog.Ask("Back to the main menu?", "You leave this table – the rematch goes on without you.", controller.ShowMenu), "dc-button--secondary");
            gameOverLayer = UiKit.Layer("GameOver");
            gameOverLayer.AddToClassList("dc-dim");
            gameOverLayer.pickingMode = PickingMode.Position;
            matchXp = new MatchXpPanel();
            statsButton = UiKit.Button("Statistics", ToggleStats, "dc-button--secondary");
            gameOverLayer.Add(UiKit.Box("dc-panel", "dc-panel--solid", "dc-gameover").With(resultTitle, resultWinner, resultReason, resultPlayers, resultStory, matchXp.Root, resultWait,
                UiKit.Box("dc-row").With(resultPrimary, statsButton, mainMenu)));
            layer.Add(gameOverLayer);

            // Everything stays hidden until Refresh finds a session with a view outside the menu.
            UiKit.Show(layer, false);
        }

        public void Detach()
        {
            // Only the XP panel is released here; all other elements go away with the visual tree
            // they were added to.
            matchXp.Detach();
        }

        /// <summary>An emote shown over the player's table spot; it fades after a few seconds.</summary>
        public void ShowEmote(int playerId, string phrase, bool ghost = false)
        {
            // An id outside the player list is dropped without a log line or bubble.
            PlayerView view = Session?.View;
            if (view == null || playerId < 0 || playerId >= view.Players.Count)
            {
                return;
            }
            // Emotes/mumbles are English in the deck: show them in whatever the reader reads.
            phrase = Loc.T(phrase);
            // Ghost emotes get a tinted prefix naming where they come from; living players get
            // none.
            string from = ghost ? "<color=#a9b7c4>" + Loc.T("Boot Hill") + "</color> · " : "";
            // The italic tags are swapped for two control characters before ColorizeNames, because
            // that method turns every "<" into "‹" and would break them; they are swapped back
            // afterwards so only these two tags survive as markup.
            log.Add(from + ColorizeNames((EventText.Name(playerId, view) + ": <i>„" + phrase + "“</i>").Replace("<i>", "\u0001").Replace("</i>", "\u0002"), view)
                .Replace("\u0001", "<i>").Replace("\u0002", "</i>"));
            RebuildLog(1);
            // Fresh words over an older bubble replace it.
            foreach (var old in bubbles.Where(b => b.Player == playerId).ToList())
            {
                old.Label.RemoveFromHierarchy();
                bubbles.Remove(old);
            }
            // The bubble shows the bare phrase; RefreshBubbles positions it next to the speaker
            // and fades it out.
            var label = UiKit.Text(phrase, "dc-bubble");
            if (ghost)
            {
                label.AddToClassList("dc-bubble--ghost");
            }
            label.pickingMode = PickingMode.Ignore;
            label.style.borderLeftColor = ColorOf(playerId, view);
            plateLayer.Add(label);
            // A new bubble always lives for BubbleSeconds from now, whatever the age of the one it
            // replaced.
            bubbles.Add(new Bubble { Player = playerId, Label = label, Until = Time.unscaledTime + BubbleSeconds });
        }

        /// <summary>
        /// Walks backward so expired bubbles can be removed with RemoveAt without skipping the next
        /// entry.
        /// </summary>
        private void RefreshBubbles(PlayerView view)
        {
            float width = plateLayer.layout.width;
            float height = plateLayer.layout.height;
            for (int i = bubbles.Count - 1; i >= 0; i--)
            {
                Bubble b = bubbles[i];
                float left = b.Until - Time.unscaledTime;
                // A bubble is also dropped while the plate layer has no measured width yet, or
                // when its player id no longer fits the player list.
                if (left <= 0f || float.IsNaN(width) || b.Player >= view.Players.Count)
                {
                    b.Label.RemoveFromHierarchy();
                    bubbles.RemoveAt(i);
                    continue;
                }
                float bw = b.Label.layout.width;
                float bh = b.Label.layout.height;
                // A label added this frame has no layout yet; treating its size as zero keeps the
                // clamps below from producing NaN.
                if (float.IsNaN(bw))
                {
                    bw = 0f;
                }
                if (float.IsNaN(bh))
                {
                    bh = 0f;
                }
                bool visible;
                float x, y;
                // The viewer's own bubble is centred horizontally with its bottom at two thirds of
                // the height, since the own seat is not projected.
                if (b.Player == view.ViewerId)
                {
                    visible = true;
                    x = width * 0.5f - bw * 0.5f;
                    y = height * 0.66f - bh;
                }
                else
                {
                    visible = ScreenPointOf(b.Player, view, width, height, out Vector2 at);
                    x = at.x + 38f;
                    y = at.y + 10f;
                }
                UiKit.Show(b.Label, visible);
                // Keeps the whole bubble 8 px inside the layer; for example width 1280 and a 200
                // px bubble allow left values from 8 to 1072.
                b.Label.style.left = Mathf.Clamp(x, 8f, width - bw - 8f);
                b.Label.style.top = Mathf.Clamp(y, 8f, height - bh - 8f);
                // Full opacity until the last 0.4 s, then linear fade: 0.2 s left gives 0.5.
                b.Label.style.opacity = Mathf.Clamp01(left / 0.4f);
            }
        }

        #region Game log

        public void AddEvents(IReadOnlyList<GameEvent> events)
        {
            // The story is fed before the view check, so the end-screen statistics include events
            // that arrive while no view is available.
            story.Feed(events);
            PlayerView view = Session?.View;
            if (view == null)
            {
                return;
            }
            int added = 0;
            foreach (var e in events)
            {
                string text = EventText.Describe(e, view);
                // Events without a description get no caption and no log line, and do not count
                // toward the new-line highlight.
                if (text == null)
                {
                    continue;
                }
                string line = ColorizeNames(text, view);
                if (e.Type == GameEventType.Accused)
                {
                    // An accusation gets two call-outs: the call and the verdict.
                    captions.Add(e, ColorizeNames(EventText.AccuseCall(e, view), view));
                    captions.Add(e, ColorizeNames(EventText.AccuseVerdict(e, view), view));
                }
                else
                {
                    captions.Add(e, line);
                }
                // Events that have a caption kind get a dot in that kind's color in front of the
                // log line; others are logged plain.
                ActionCaptions.Kind? kind = ActionCaptions.KindOf(e);
                log.Add(kind.HasValue
                    ? "<color=#" + ColorUtility.ToHtmlStringRGB(ActionCaptions.Style(kind.Value).Item2) + ">●</color> " + line
                    : line);
                added++;
                // Only damage to the viewer flashes the screen, scaled by the lives lost.
                if (e.Type == GameEventType.Damaged && e.Target == view.ViewerId)
                {
                    FlashHurt(e.Amount);
                }
                // A ghost action with Amount 2 aimed at the viewer is shown as a private whisper
                // when EventText yields words for it.
                if (e.Type == GameEventType.GhostActed && e.Amount == 2 && e.Target == view.ViewerId)
                {
                    string words = EventText.WhisperText(e, view);
                    if (words != null)
                    {
                        ShowWhisper(EventText.Name(e.Actor, view), words);
                    }
                }
            }
            // One rebuild per batch, with all lines of the batch marked as new.
            if (added > 0)
            {
                RebuildLog(added);
            }
        }

        public void AddLogLine(string richText)
        {
            // The text is logged as given, with no name coloring or "<" escaping.
            log.Add(richText);
            RebuildLog(1);
        }

        public void FlashHurt(int lives = 1)
        {
            // One life gives 1.1, two or more give the 1.4 cap. Refresh lowers the value by 1.6
            // per second and shows Clamp01(value) times 0.9 as opacity, so 1.4 stays at full
            // strength for 0.25 s and is gone after about 0.875 s.
            hurt = Mathf.Min(1.4f, 0.8f + 0.3f * lives);
            input.Shake(0.55f + 0.15f * lives);
        }

        private void RebuildLog(int added)
        {
            // Lines stay marked as new only until the next rebuild, which resets the count.
            freshLines = added;
            if (log.Count > LogLines)
            {
                // Oldest lines go first: 125 lines trim the first 5, leaving the newest 120.
                log.RemoveRange(0, log.Count - LogLines);
            }
            logLinesBox.Clear();
            for (int i = 0; i < log.Count; i++)
            {
                var label = UiKit.Text(log[i], "dc-log-line");
                label.enableRichText = true;
                // With 120 lines and 3 fresh ones, indices 117 to 119 get the highlight.
                if (i >= log.Count - freshLines)
                {
                    label.AddToClassList("dc-log-line--new");
                }
                logLinesBox.Add(label);
            }
            // The jump to the bottom is delayed 30 ms so the new labels are laid out first; the
            // huge offset is limited by the ScrollView to its real end.
            logScroll.schedule.Execute(() => logScroll.scrollOffset = new Vector2(0f, float.MaxValue)).ExecuteLater(30);
        }

        /// <summary>Paint each player's name in his color (all names at once, longest first).</summary>
        private static string ColorizeNames(string line, PlayerView view)
        {
            // "<" would read as a tag: emote phrases may contain it.
            line = line.Replace("<", "‹");
            // Longest names first, so a name contained in another is colored only where it stands
            // alone. After "Annie" becomes "<color=#…><b>Annie</b></color>", the "Ann" inside it
            // follows a ">" and is skipped by the lookbehind.
            foreach (var p in view.Players.OrderByDescending(p => EventText.Name(p.Id, view).Length))
            {
                // The name is escaped the same way as the line, so a name containing "<" still
                // matches the escaped text.
                string name = EventText.Name(p.Id, view).Replace("<", "‹");
                string hex = ColorUtility.ToHtmlStringRGB(ColorOf(p.Id, view));
                // The lookbehind rejects a letter, ">" or "#" before the name and the lookahead
                // rejects a letter or "<" after it, so partial words and names already wrapped in
                // tags stay untouched.
                line = System.Text.RegularExpressions.Regex.Replace(
                    line,
                    "(?<![\\p{L}>#])" + System.Text.RegularExpressions.Regex.Escape(name) + "(?![\\p{L}<])",
                    "<color=#" + hex + "><b>" + name + "</b></color>");
            }
            return line;
        }
        #endregion

        #region Arrow and guesses

        private void PointArrow(int from, int to, PlayerView view)
        {
            // The arrow is only stored here; RefreshArrow projects the endpoints each refresh, and
            // DrawArrow paints it until arrowUntil.
            arrowFrom = from;
            arrowTo = to;
            arrowColor = ColorOf(from, view);
            arrowStart = Time.unscaledTime;
            arrowUntil = arrowStart + Mathf.Clamp(controller.BotDelay * 2f, 1.6f, 4.5f);
        }

        /// <summary>F cycles the local (purely informational) guess for a player: blank → Bandit → Ranger → Drifter → blank.</summary>
        public void CycleGuess(int playerId)
        {
            // Guessing is refused for the viewer, for ids outside the player list and without a
            // view.
            var view = Session?.View;
            if (view == null || playerId < 0 || playerId >= view.Players.Count || playerId == view.ViewerId)
            {
                return;
            }
            var info = view.Players[playerId];
            // A public role overrides any guess, so the toast reports the known role instead of
            // cycling.
            if (info.Role != null) // everyone already knows: nothing to suspect
            {
                ShowToast(Loc.F("Everyone already knows {0}'s role: {1}.", info.Name, Loc.T(RoleNames.Name(info.Role.Value))));
                return;
            }
            var cycle = view.Config.TeamDuel ? TeamGuessCycle : GuessCycle;
            // A player with no guess starts at index 0. A stored guess that is not in the current
            // cycle gives IndexOf -1 + 1 = 0, which restarts the cycle. Going past the last entry
            // clears the guess; for example, Drifter is index 2, so the next press gives 3 and
            // clears.
            int idx = guesses.TryGetValue(playerId, out var current) ? System.Array.IndexOf(cycle, current) + 1 : 0;
            if (idx >= cycle.Length)
            {
                guesses.Remove(playerId);
                ShowToast(Loc.F("{0}: guess cleared.", info.Name));
            }
            else
            {
                guesses[playerId] = cycle[idx];
                ShowToast(Loc.F("{0}: you suspect {1}  (F again = next option)", info.Name, Loc.T(RoleNames.Name(cycle[idx]))));
            }
        }
        #endregion

        #region Refresh

        private void ToggleLog()
        {
            // Only the lines are hidden; the header and its toggle button stay so the log can be
            // reopened.
            logOpen = !logOpen;
            UiKit.Show(logLinesBox, logOpen);
            logToggle.text = Loc.T(logOpen ? "Hide" : "Show");
        }

        public void Refresh()
        {
            var session = Session;
            var view = session?.View;
            // A view alone is not enough: in menu mode the HUD stays hidden even with a session.
            bool hasGame = view != null && controller.CurrentMode != GameController.Mode.Menu;
            // During the street draw everything rolls back: action bar, event log,
            // nameplates and the own-character panel belong to the hand, not to the draw.
            UiKit.Show(layer, hasGame && !StreetDuel.IntroPlaying);
            UiKit.Show(logPanel, !TableInput.InStreet);
            UiKit.Show(ownPanel, !TableInput.InStreet);
            // A new session object or a new game number wipes all per-game state before anything
            // is drawn.
            if (session != this.session || (hasGame && controller.GameNumber != shownGame))
            {
                Reset(session);
            }
            // Runs every refresh so the notice subscription follows the current network client
            // even while no game is shown.
            BindNotices();
            if (!hasGame)
            {
                // Without a game, pending call-outs are dropped so they do not replay when the
                // next game starts.
                captions.Clear();
                return;
            }
            captions.Update(view);
            matchXp.Animate();
            // The overlay keeps updating until both the flash value and the drawn opacity have
            // reached zero, then stops touching the style.
            if (hurt > 0f || hurtOverlay.resolvedStyle.opacity > 0f)
            {
                hurt = Mathf.MoveTowards(hurt, 0f, Time.unscaledDeltaTime * 1.6f);
                hurtOverlay.style.opacity = Mathf.Clamp01(hurt) * 0.9f;
            }
            bool over = view.Phase == Phase.GameOver;
            // The running match counts as one more than those finished: two finished and one live
            // shows "Match 3"; once over, the finished count already includes it.
            int played = controller.MatchesPlayed + (over ? 0 : 1);
            if (!over)
            {
                // The clock stops at game over because matchSeconds is no longer updated; 125 s
                // shows as "2:05".
                matchSeconds = Time.unscaledTime - matchStart;
            }
            int secs = Mathf.Max(0, (int)matchSeconds);
            UiKit.SetLabel(matchCounter, Loc.F("Match {0}  ·  {1}:{2:00}", Mathf.Max(1, played), secs / 60, secs % 60));
            PublicPlayerInfo self = view.Self;

            // The steps run in a fixed order: the banner and prompts are updated before the
            // nameplates, which read their layout through TopBlocks to dodge them.
            RefreshBanner(view);
            RefreshOwn(view, self);
            RefreshActions(view, self);
            RefreshPrompts(view, self);
            RefreshNameplates(view);
            RefreshArrow(view);
            RefreshBubbles(view);
            RefreshToast(session);
            RefreshGameOver(view);
        }

        private void Reset(IGameSession s)
        {
            // Stores the session and game number that Refresh compares against to decide on the
            // next reset.
            session = s;
            shownGame = controller.GameNumber;
            matchStart = Time.unscaledTime;
            matchSeconds = 0f;
            log.Clear();
            logLinesBox.Clear();
            captions.Clear();
            foreach (var p in plates.Values)
            {
                p.Root.RemoveFromHierarchy();
            }
            plates.Clear();
            lastInputMessage = null;
            // The error serial is taken from the session now, so an error raised before the reset
            // is not toasted again.
            lastErrorSerial = Session?.ErrorSerial ?? 0;
            toastUntil = 0f;
            // Lets the end screen be filled again for the next game.
            gameOverFilled = false;
            matchXp.Hide();
            // Forces the character-choice buttons to be rebuilt for the new offer.
            shownOffer = null;
            arrowFrom = arrowTo = -1;
            // A repaint with arrowFrom at -1 erases an arrow left from the previous game.
            arrowLayer.MarkDirtyRepaint();
            guesses.Clear();
            foreach (var b in bubbles)
            {
                b.Label.RemoveFromHierarchy();
            }
            bubbles.Clear();
        }

        // The panel and the 3D camera share one coordinate space, so world → camera converts
        // directly into panel positions for the nameplates and the arrow.

        private bool ScreenPointOf(int playerId, PlayerView view, float width, float height, out Vector2 point)
        {
            // The viewer has no projected seat; their point is pinned at bottom centre, at 78
            // percent of the height.
            if (playerId == view.ViewerId)
            {
                point = new Vector2(width * 0.5f, height * 0.78f);
                return true;
            }
            var seat = table.Layout.Seat(table.SeatOf(playerId));
            // The anchor is 1.45 units above the seat; viewport y grows upward while panel y grows
            // downward, hence 1 − y.
            Vector3 vp = viewCamera.WorldToViewportPoint(seat.position + Vector3.up * 1.45f);
            point = new Vector2(vp.x * width, (1f - vp.y) * height);
            // A positive z means the point is in front of the camera; behind it the projected
            // coordinates are meaningless and the caller hides what it anchors.
            return vp.z > 0f;
        }

        private void RefreshArrow(PlayerView view)
        {
            if (arrowFrom < 0)
            {
                return;
            }
            float w = arrowLayer.layout.width;
            float h = arrowLayer.layout.height;
            // The arrow lives while its time runs, the layer has a size, both ids fit the player
            // list and both endpoints are in front of the camera.
            bool live = Time.unscaledTime < arrowUntil
                        && !float.IsNaN(w) && w > 0f
                        && arrowFrom < view.Players.Count && arrowTo < view.Players.Count
                        && (ScreenPointOf(arrowFrom, view, w, h, out arrowA)
                            & ScreenPointOf(arrowTo, view, w, h, out arrowB));
            if (!live)
            {
                arrowFrom = arrowTo = -1;
            }
            // Repaints every refresh, so the arrow moves with the camera and an arrow that just
            // died is cleared.
            arrowLayer.MarkDirtyRepaint();
        }

        private void DrawArrow(MeshGenerationContext ctx)
        {
            if (arrowFrom < 0)
            {
                return;
            }
            // The arrow grows over the first 0.35 s and fades over the last 0.5 s; with a 3 s
            // life, at 0.175 s the tip is halfway out and at 2.75 s the alpha is halved.
            float age = Time.unscaledTime - arrowStart;
            float life = arrowUntil - arrowStart;
            float grow = Mathf.Clamp01(age / 0.35f);
            float fade = Mathf.Clamp01((life - age) / 0.5f);
            Vector2 d = arrowB - arrowA;
            float len = d.magnitude;
            // Endpoints closer than 20 px draw nothing.
            if (len < 20f)
            {
                return;
            }
            d /= len;
            Vector2 from = arrowA + d * 40f;
            // The shaft starts 40 px from the shooter and grows toward a point 50 px short of the
            // target; the head then reaches 22 px beyond the tip.
            Vector2 tip = arrowA + d * Mathf.Lerp(40f, len - 50f, grow);
            Vector2 side = new(-d.y, d.x);
            var p = ctx.painter2D;
            p.lineCap = LineCap.Round;
            // A wide dark stroke under the narrower colored one gives the shaft an outline.
            p.strokeColor = new Color(0f, 0f, 0f, 0.55f * fade);
            p.lineWidth = 11f;
            p.BeginPath();
            p.MoveTo(from);
            p.LineTo(tip);
            p.Stroke();
            p.strokeColor = new Color(arrowColor.r, arrowColor.g, arrowColor.b, 0.95f * fade);
            p.lineWidth = 6f;
            p.BeginPath();
            p.MoveTo(from);
            p.LineTo(tip);
            p.Stroke();
            p.fillColor = new Color(arrowColor.r, arrowColor.g, arrowColor.b, 0.95f * fade);
            p.BeginPath();
            // The head is a triangle 30 px wide, pointing 22 px ahead of the tip and with its base
            // 4 px behind it.
            p.MoveTo(tip + d * 22f);
            p.LineTo(tip - d * 4f + side * 15f);
            p.LineTo(tip - d * 4f - side * 15f);
            p.ClosePath();
            p.Fill();
        }

        private void RefreshBanner(PlayerView view)
        {
            // The title shows the turn number except during character selection.
            UiKit.SetLabel(bannerTitle, view.Phase == Phase.CharacterSelection ? Loc.T("CHOOSING CHARACTERS") : Loc.F("TURN {0}", view.Turn));
            string text = PhaseText(view);
            var client = (Session as NetGameSession)?.Client;
            bool urgent = false;
            if (client != null && client.ClockActor >= 0 && view.Phase != Phase.GameOver)
            {
                // Seconds are rounded up, so 9.2 s left shows "10 s" and already counts as urgent
                // when the viewer holds the clock.
                int seconds = Mathf.CeilToInt(client.ClockRemaining);
                text += $"  ·  {seconds} s";
                urgent = client.ClockActor == view.ViewerId && seconds <= 10;
            }
            UiKit.SetLabel(bannerText, text);
            bannerText.EnableInClassList("dc-banner-text--urgent", urgent);
            // In the street only a running clock keeps the banner up.
            UiKit.Show(banner, !TableInput.InStreet || (client != null && client.ClockActor >= 0 && view.Phase != Phase.GameOver));
        }

        private void BindNotices()
        {
            var client = (Session as NetGameSession)?.Client;
            // Nothing changes while the client is the same, so calling this every refresh adds no
            // duplicate handlers.
            if (client == noticeClient)
            {
                return;
            }
            if (noticeClient != null)
            {
                // Unsubscribing the old client first keeps its notices from reaching this HUD
                // after a session change.
                noticeClient.NoticeReceived -= ShowNotice;
            }
            noticeClient = client;
            if (noticeClient != null)
            {
                noticeClient.NoticeReceived += ShowNotice;
            }
        }

        private void ShowNotice(string text)
        {
            text = Loc.Unpack(text); // replays from the chronicle arrive in their tongue
            Debug.Log("[QuaviVex] Notice: " + text);
            ShowToast(text);
            // Notices go to both the toast and the log; "<" is escaped so a notice cannot inject
            // markup into the log line.
            log.Add("<color=#B8A888><i>" + text.Replace("<", "‹") + "</i></color>");
            RebuildLog(1);
        }

        private static string PhaseText(PlayerView view)
        {
            switch (view.Phase)
            {
                case Phase.CharacterSelection:
                    // The Marshal is named only when that role is public; without one the game is
                    // announced as a free-for-all.
                    var marshal = view.Players.FirstOrDefault(p => p.Role == Role.Marshal);
                    return marshal == null
                        ? Loc.T("Free-for-all: everyone for themselves")
                        : Loc.F("Marshal: {0}", EventText.Name(marshal.Id, view));
                case Phase.Playing:
                    return view.IsMyTurn ? Loc.T("Your turn") : Loc.F("Turn: {0}", view.Players[view.CurrentPlayer].Name);
                case Phase.Responding:
                    // A pending draw shows "High Noon" for everyone; otherwise the banner shows
                    // either the viewer's own duty to answer or who is answering.
                    return view.RequestKind == RequestKind.Draw ? Loc.T("High Noon") : (view.MustRespond ? Loc.T("You must answer") : Loc.F("Answering: {0}", EventText.Name(view.Responder, view)));
                // Game over and any other phase fall through to the same text.
                default:
                    return Loc.T("Game over");
            }
        }

        private void RefreshOwn(PlayerView view, PublicPlayerInfo self)
        {
            // The level comes from the local profile, not from the session, so the viewer's own
            // panel shows their saved level.
            int lv = PlayerProfile.Current.ToPublic().Level;
            // A player named exactly "You" is not shown as "You (You)".
            UiKit.SetLabel(ownName, (self.Name == "You" ? Loc.T("You") : Loc.F("You ({0})", self.Name)) + $"  ·  Lv {lv}");
            UiKit.SetPips(ownLife, self.Life, self.MaxLife, "dc-pip--grit");
            // More than eight pips switches to a denser style.
            ownLife.EnableInClassList("dc-pips--many", self.MaxLife > 8);
            UiKit.SetBadge(ownRole, RoleNames.Name(view.OwnRole), view.OwnRole.ToString());
            if (self.Character != null)
            {
                UiKit.SetBadge(ownCharacter, self.Character.Name, "Character");
                UiKit.SetLabel(ownAbility, self.Character.Text);
            }
            else
            {
                UiKit.SetBadge(ownCharacter, "no character", "hidden");
                UiKit.SetLabel(ownAbility, "");
            }
            UiKit.SetLabel(ownGoal, Loc.F("Goal: {0}", Loc.T(RoleNames.Goal(view.OwnRole))));
            // The shot limit comes from the rules for this player and config, so the line also
            // reflects extra shots that the rules grant.
            int shotLimit = Rules.ShotLimit(self, view.Config);
            UiKit.SetLabel(ownInfo, Loc.F("Shots {0}/{1}", self.ShotsThisTurn, shotLimit)
                + "  ·  " + Loc.F("Items {0}", view.OwnHand.Count)
                + (self.Drunk ? "  ·  " + Loc.T("tipsy: shots cost +1") : ""));
            string status = self.IsAlive ? EquipmentText(self) : Loc.T("You're out – watching the rest of the game.");
            // In a free-for-all the bounty line goes first, joined to equipment text by a newline
            // only when there is any.
            if (self.IsAlive && view.Config.FreeForAll && view.BountyOn == view.ViewerId)
            {
                status = Loc.T("A price on your head: every hit on you pays the shooter an item.")
                         + (status.Length > 0 ? "\n" + status : "");
            }
            UiKit.SetLabel(ownStatus, status);
        }

        /// <summary>Ammo as chamber pips: ● full, ○ empty — shots land on the first full one, so the row tells where the next bullet goes.</summary>
        private static string AmmoText(int ammo, int max) => ammo < 0
            ? Loc.T("revolver ?")
            : new string('●', System.Math.Max(0, ammo)) + new string('○', System.Math.Max(0, max - ammo));

        /// <summary>
        /// An empty string when nothing is laid out lets nameplates hide the equipment line by
        /// checking its length.
        /// </summary>
        private static string EquipmentText(PublicPlayerInfo p) => p.Equipment.Count == 0
            ? ""
            : Loc.F("Laid out: {0}", string.Join(", ", p.Equipment.Select(c => c.Def.Effect == CardEffect.Barrel && p.CoverLeft > 0
                  ? $"{Loc.T(c.Def.Name)} ({p.CoverLeft})" // some of the laid-out shots are blocked already
                  : Loc.T(c.Def.Name))));

        private void RefreshActions(PlayerView view, PublicPlayerInfo self)
        {
            // The action panel stays up for a fallen viewer only at game over, and never during
            // the street draw.
            UiKit.Show(actionsPanel, (self.IsAlive || view.Phase == Phase.GameOver) && !TableInput.InStreet);
            UiKit.Show(peddler, view.Config.BlackMarket);
            // "+1" appears while the viewer has pending purchases.
            peddler.text = Loc.F("Peddler (M) · {0} gold", view.OwnNuggets) + (view.OwnPending.Count > 0 ? " · +1" : "");
            bool mine = view.IsMyTurn;
            // The hint is picked in order: own turn with or without aiming, character selection, a
            // High Noon draw, then being hogtied with or without the knife, then waiting.
            UiKit.SetLabel(actionHint, mine
                ? (input.IsAiming ? "Click an opponent (or their laid-out item). Right-click cancels."
                    : "R = fire your revolver · click an item to use it · Space = end turn · drag right mouse = look around")
                : view.Phase == Phase.CharacterSelection ? "Choose your character."
                : (view.Phase == Phase.Responding && view.RequestKind == RequestKind.Draw ? (view.Config.DuelRounds > 0 ? Loc.F("High Noon: best of {0}. Draw on the signal – the quicker hand wins the round.", view.Config.DuelRounds) : "High Noon: no more turns. Draw on the signal – the slower one gets hit.")
                : (self.IsAlive && Rules.HasEquipment(self, CardEffect.Jail) && view.OwnHand.Any(c => c.Def.Effect == CardEffect.Knife) ? "You're hogtied and gagged – but the Bowie Knife in your boot cuts you free at your turn." : self.IsAlive && Rules.HasEquipment(self, CardEffect.Jail) ? "You're hogtied and gagged: at your turn the cylinder decides (2 chambers in 6). Hope a friend cuts you loose." : "Waiting for your turn.  ·  F over an opponent = guess their role")));

            endTurn.SetEnabled(mine);
            // Firing needs the viewer's turn, no pending answer and a shot allowed by the rules
            // for the shots already taken.
            fire.SetEnabled(mine && !view.MustRespond && Rules.CanFire(self, self.ShotsThisTurn, view.Config));
            fire.text = input.IsFiring ? Loc.T("Holster (R)") : Loc.F("Fire (R)  {0}", self.Ammo);
            bool canReact = mine && !view.MustRespond;
            bool cheatingNow = TableInput.CanCheatNow(view);
            // The sleeve holds one card: a non-negative uid means it is full and the button is
            // disabled.
            sleeve.SetEnabled(cheatingNow && view.OwnSleeveUid < 0);
            sleeve.text = Loc.T(input.IsSleeving ? "Cancel (S)" : view.OwnSleeveUid >= 0 ? "Sleeve: full" : "Sleeve (S)");
            // Accusing is allowed once per turn and only while TableInput says cheating can be
            // acted on now.
            accuse.SetEnabled(cheatingNow && !view.OwnAccusedThisTurn);
            accuse.text = Loc.T(input.IsAccusing ? "Cancel (A)" : "Accuse (A)");

            // The cut-free row (and the event log above it) only while somebody is hogtied.
            bool someoneHogtied = view.Phase == Phase.Playing && TableInput.AnyoneHogtied(view);
            UiKit.Show(cutRow, someoneHogtied);
            logPanel.EnableInClassList("dc-log--raised", someoneHogtied);
            // With the market on and the action panel displayed, the log is lifted to 272 px, or
            // 320 px while the cut-free row shows; otherwise the inline value is cleared so the
            // stylesheet decides.
            logPanel.style.bottom = view.Config.BlackMarket && actionsPanel.resolvedStyle.display != DisplayStyle.None
                ? new StyleLength(210f + (someoneHogtied ? 48f : 0f) + 62f)
                : new StyleLength(StyleKeyword.Null);
            var cutCard = view.OwnHand.FirstOrDefault(c => c.Def.Effect == CardEffect.Knife);
            // Cutting loose needs either a knife in hand or at least the configured cost in ammo.
            cutLoose.SetEnabled(canReact && (cutCard != null || self.Ammo >= view.Config.CutLooseCost));
            // Selecting the knife card counts as cutting, so the button offers to cancel in that
            // case too.
            bool cuttingNow = input.IsCuttingLoose || (cutCard != null && input.SelectedUid == cutCard.Uid);
            cutLoose.text = Loc.T(cuttingNow ? "Cancel (C)" : (cutCard != null ? "Cut loose (C) · knife" : "Cut loose (C)"));
        }

        private void RefreshPrompts(PlayerView view, PublicPlayerInfo self)
        {
            bool choosing = view.Phase == Phase.CharacterSelection;
            UiKit.Show(choosePrompt, choosing);
            if (choosing)
            {
                // Buttons are rebuilt only when the set of offered ids changes, not on every
                // refresh.
                var offerKey = string.Join(",", view.OwnOffer.Select(c => c.Id));
                if (offerKey != shownOffer)
                {
                    shownOffer = offerKey;
                    chooseRow.Clear();
                    for (int i = 0; i < view.OwnOffer.Count; i++)
                    {
                        var card = view.OwnOffer[i];
                        // The card variable is declared inside the loop, so each button's lambda
                        // keeps its own card.
                        var btn = new Button(() => Session?.ChooseCharacter(card.Id));
                        btn.AddToClassList("dc-stance-card");
                        // The portrait is optional; without a roster or artwork the button has
                        // text only.
                        var artwork = controller.Roster?.Portrait(card.Id);
                        if (artwork != null)
                        {
                            var picture = UiKit.Box("dc-portrait");
                            picture.style.backgroundImage = new StyleBackground(artwork);
                            btn.Add(picture);
                        }
                        // The Marshal's offer shows the character's life plus the marshal bonus
                        // for this config and player count.
                        int lives = card.Life + (view.OwnRole == Role.Marshal ? Rules.MarshalBonusLife(view.Config, view.Players.Count) : 0);
                        // The number in front matches the 1 to N keys promised in the waiting
                        // text.
                        btn.Add(UiKit.Text($"{i + 1}  {card.Name}", "dc-stance-name"));
                        btn.Add(UiKit.Text(new string('♥', lives) + "  " + Loc.F(lives == 1 ? "{0} life" : "{0} lives", lives), "dc-stance-life"));
                        btn.Add(UiKit.Text(card.Text, "dc-small"));
                        btn.Add(UiKit.Text(CharacterBios.Bio(card.Id), "dc-small", "dc-bio-line"));
                        chooseRow.Add(btn);
                    }
                }
                UiKit.Show(chooseRow, view.OwnOffer.Count > 0);
                int chosenCount = view.Players.Count(p => p.Character != null);
                // An empty offer means the viewer has already chosen, so the line counts players
                // with a character instead.
                UiKit.SetLabel(chooseWaiting, view.OwnOffer.Count == 0
                    ? Loc.F("Waiting for the others ({0}/{1})…", chosenCount, view.Players.Count)
                    : (view.OwnRole == Role.Gunslinger
                        ? Loc.F("Free-for-all: no sides, the last one standing wins. Click a character or press 1–{0}.", view.OwnOffer.Count)
                        : Loc.F("You are the {0}. Click a character or press 1–{1}.", Loc.T(RoleNames.Name(view.OwnRole)), view.OwnOffer.Count)));
            }

            bool duelPending = view.Phase == Phase.Responding && view.RequestKind == RequestKind.Draw;
            // A pending High Noon draw never shows the answer prompt, even when the viewer must respond.
            bool answering = view.MustRespond && !duelPending;
            UiKit.Show(answerPrompt, answering);
            if (answering)
            {
                UiKit.SetLabel(answerText, EventText.Request(view));
                bool brawlGoing = view.RequestKind == RequestKind.Brawl;
                bool duelGoing = view.RequestKind == RequestKind.Duel;
                bool bribeGoing = view.RequestKind == RequestKind.Bribe;
                // The take-the-hit button appears only for request kinds where declining is a real
                // choice; store picks and discards are answered by clicking items.
                bool worthTaking = view.RequestKind == RequestKind.Dodge || view.RequestKind == RequestKind.DiscardShot || brawlGoing || duelGoing || bribeGoing;
                UiKit.Show(takeHit, worthTaking);
                takeHit.text = Loc.T(bribeGoing ? "Turn it down" : duelGoing ? "Back down (−1 life)" : brawlGoing ? "Take the punch" : "Take the hit");
                UiKit.Show(dropChamber, brawlGoing || duelGoing || bribeGoing);
                dropChamber.text = bribeGoing
                    ? (view.RequestCount > 0 ? Loc.F("Take the gold (+{0})", view.RequestCount) : Loc.T("Take the money"))
                    : Loc.T(duelGoing ? "Fire back" : "Drop a chamber");
                // The drop-chamber button sends this value when clicked, so it must be set on
                // every refresh to match the request.
                choiceAnswer = bribeGoing ? Game.AcceptBribe : duelGoing ? Game.FireBack : Game.DropChamber;
                // A bribe can always be taken. A brawl or duel needs at least one chamber to
                // spend.
                dropChamber.SetEnabled(bribeGoing || ((brawlGoing || duelGoing) && view.Self.Ammo > 0));
                UiKit.SetLabel(answerHint, view.RequestKind == RequestKind.StorePick ? "Click an item in the middle of the table."
                    : view.RequestKind == RequestKind.Discard ? "Click the item you want to drop."
                    : brawlGoing ? "A chamber you drop is a shot you won't have – a punch costs a life."
                    : duelGoing ? "Firing back spends your chambers; backing down keeps them."
                    : bribeGoing ? Loc.F("Take it and you can't shoot, knife, call out or accuse {0} until their next turn. The gold is yours for the peddler.", EventText.Name(view.RequestSource, view))
                    : "Click a highlighted item (Dodge), or take the hit.");
            }

            // Info text priority: a pending draw shows nothing, then waiting for another
            // responder, then the aiming hint, then the showcase card's text.
            string infoText = null;
            if (duelPending)
            {
                infoText = null;
            }
            else if (view.Phase == Phase.Responding && !answering)
            {
                infoText = Loc.F("Waiting for {0} to answer…", EventText.Name(view.Responder, view));
            }
            else if (view.IsMyTurn && input.IsAiming)
            {
                infoText = Loc.T("Choose a target: click an opponent. Right-click cancels.");
            }
            else if (table.ShowcaseCard != null)
            {
                infoText = Loc.T(table.ShowcaseCard.Def.Name) + ": " + Loc.T(table.ShowcaseCard.Def.Text);
            }
            // Character choice and the answer prompt take priority over the info line.
            UiKit.Show(infoPrompt, infoText != null && !choosing && !answering);
            if (infoText != null)
            {
                UiKit.SetLabel(infoPrompt, infoText);
            }
        }

        private void RefreshNameplates(PlayerView view)
        {
            float width = plateLayer.layout.width;
            float height = plateLayer.layout.height;
            // Nothing is placed until the plate layer has a measured width.
            if (float.IsNaN(width) || width <= 0f)
            {
                return;
            }
            int viewer = view.ViewerId;
            foreach (var info in view.Players)
            {
                if (info.Id == viewer)
                {
                    continue; // the own character is described in the own-character panel
                }
                if (!plates.TryGetValue(info.Id, out var plate))
                {
                    // A plate is created the first time a player needs one and reused afterwards.
                    plates[info.Id] = plate = CreatePlate();
                }
                plate.PlayerId = info.Id;
                var seat = table.Layout.Seat(table.SeatOf(info.Id));
                // Plates anchor 1.95 units above the seat, higher than the bubble and arrow
                // anchor.
                Vector3 vp = viewCamera.WorldToViewportPoint(seat.position + Vector3.up * 1.95f);
                // A 10 percent margin past each side still counts as visible, since x is then
                // clamped to the screen.
                bool visible = vp.z > 0f && vp.x > -0.1f && vp.x < 1.1f;
                visible &= !TableInput.InStreet; // the street draw owns its own layout space
                UiKit.Show(plate.Root, visible);
                if (visible)
                {
                    // X stays at least 110 px from either edge; y stays between 235 px from the
                    // top and 300 px from the bottom.
                    float x = Mathf.Clamp(vp.x * width, 110f, width - 110f);
                    float y = Mathf.Clamp((1f - vp.y) * height, 235f, height - 300f);
                    // The plate sits below any status block in the top area (the banner and the
                    // prompts), or it would sit on top of those words. Measured once it lays out.
                    float plateH = plate.Root.layout.height;
                    float plateHalfW = plate.Root.layout.width * 0.5f;
                    if (!float.IsNaN(plateH))
                    {
                        foreach (var block in TopBlocks())
                        {
                            Rect r = block.layout;
                            if (!float.IsNaN(r.height) && x + plateHalfW > r.xMin && x - plateHalfW < r.xMax)
                            {
                                // When a plate overlaps a status block horizontally, y is pushed
                                // to at least the block's bottom plus 6 px plus the plate height;
                                // a prompt ending at 300 and an 80 px plate give y ≥ 386.
                                y = Mathf.Max(y, r.yMax + 6f + plateH);
                            }
                        }
                    }
                    plate.Root.style.left = x;
                    plate.Root.style.top = y;

                    // In network games a living player marked away is tagged as a bot.
                    bool away = Session is NetGameSession lan && lan.Client.AwayPlayers.Contains(info.Id);
                    UiKit.SetLabel(plate.Name, (away && info.IsAlive ? info.Name + " (" + Loc.T("bot") + ")" : info.Name)
                        + (info.Risen ? " · " + Loc.T("risen") : info.RisePending ? " · " + Loc.T("rises on their turn") : ""));
                    var profile = Session?.ProfileOf(info.Id);
                    // Profile widgets are rebuilt only when the profile object changes.
                    if (profile != plate.Shown)
                    {
                        plate.Shown = profile;
                        UiKit.Show(plate.Rank, profile != null);
                        UiKit.Show(plate.Level, profile != null);
                        bool hasTitle = profile != null && profile.Title != null && !profile.Title.IsNone;
                        UiKit.Show(plate.Title, hasTitle);
                        if (profile != null)
                        {
                            RankIcons.Set(plate.Rank, profile.Tier);
                            UiKit.SetLabel(plate.Level, "Lv " + profile.Level);
                        }
                        if (hasTitle)
                        {
                            UiKit.SetLabel(plate.Title, "“" + Loc.T(profile.Title.Name) + "”");
                        }
                    }
                    Color player = ColorOf(info.Id, view);
                    plate.Name.style.color = player;
                    plate.Stripe.style.backgroundColor = player;
                    if (info.Character != null)
                    {
                        UiKit.SetBadge(plate.Character, info.Character.Name, "Character");
                    }
                    else
                    {
                        UiKit.SetBadge(plate.Character, info.IsAlive ? "choosing…" : "–", "hidden");
                    }
                    // A guess only counts while the player's role is hidden.
                    bool hasGuess = info.Role == null && guesses.TryGetValue(info.Id, out _);
                    bool freeForAll = view.Config.FreeForAll;
                    bool bounty = freeForAll && info.Id == view.BountyOn;
                    // Badge priority: bounty, then the public role, then the viewer's guess, then
                    // a placeholder.
                    if (bounty)
                    {
                        UiKit.SetBadge(plate.Role, "BOUNTY", "Bounty");
                    }
                    else if (info.Role != null)
                    {
                        UiKit.SetBadge(plate.Role, RoleNames.Name(info.Role.Value), info.Role.Value.ToString());
                    }
                    else if (hasGuess)
                    {
                        UiKit.SetBadge(plate.Role, Loc.T(RoleNames.Name(guesses[info.Id])) + "?", guesses[info.Id].ToString());
                    }
                    else
                    {
                        UiKit.SetBadge(plate.Role, info.IsAlive ? "role? (F)" : "fallen", "hidden");
                    }
                    plate.Role.EnableInClassList("dc-badge--guess", hasGuess);
                    UiKit.SetPips(plate.Life, info.Life, info.MaxLife, "dc-pip--grit");
                    plate.Life.EnableInClassList("dc-pips--many", info.MaxLife > 8);
                    UiKit.SetLabel(plate.Info, AmmoText(info.Ammo, view.Config.MaxAmmo) + "  ·  " + Loc.F(info.HandCount == 1 ? "{0} item" : "{0} items", info.HandCount)
                        + (info.Drunk ? "  ·  " + Loc.T("tipsy") : "")
                        + (info.Chilled ? "  ·  " + Loc.T("a ghost's chill") : "")
                        + (info.Risen ? "  ·  " + Loc.T("last turn (Holy Cross)") : ""));
                    UiKit.SetLabel(plate.Equipment, EquipmentText(info));
                    // Details open for the hovered player, or for every living player while
                    // aiming.
                    bool focus = input.HoveredPlayer == info.Id || (input.IsAiming && info.IsAlive);
                    UiKit.Show(plate.Character, focus);
                    // In free-for-all games the role badge shows only for the bounty or on focus;
                    // otherwise a known role or a guess keeps it visible.
                    UiKit.Show(plate.Role, freeForAll ? bounty || focus : focus || info.Role != null || hasGuess);
                    UiKit.Show(plate.Info, focus);
                    UiKit.Show(plate.Equipment, focus && plate.Equipment.text.Length > 0);
                    UiKit.Show(plate.Title, focus && plate.Shown != null && plate.Shown.Title != null && !plate.Shown.Title.IsNone);

                    // During play the current player is marked as acting, in other phases the
                    // responder; fallen players never are.
                    bool acting = info.IsAlive && (view.Phase == Phase.Playing ? view.CurrentPlayer == info.Id : view.Responder == info.Id);
                    plate.Root.EnableInClassList("dc-nameplate--turn", acting);
                    plate.Root.EnableInClassList("dc-nameplate--target", input.IsAiming && input.HoveredPlayer == info.Id);
                    plate.Root.EnableInClassList("dc-nameplate--dead", !info.IsAlive);
                }
            }
        }

        /// <summary>Whether an element belongs to the nameplate layer.</summary>
        public bool IsInPlate(VisualElement e)
        {
            // Walks up the parent chain, so any descendant of the plate layer, bubbles included,
            // counts.
            for (; e != null; e = e.parent)
            {
                if (e == plateLayer)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>The player whose nameplate is shown at this panel-pixel point, if any.</summary>
        public int PlateAt(Vector2 panelPoint)
        {
            // Plates are hit-tested here by their bounds; only plates bound to a player and
            // currently displayed count, and the first match in dictionary order wins.
            foreach (var plate in plates.Values)
            {
                if (plate.PlayerId >= 0 && plate.Root.resolvedStyle.display == DisplayStyle.Flex && plate.Root.worldBound.Contains(panelPoint))
                {
                    return plate.PlayerId;
                }
            }
            return -1;
        }

        /// <summary>Status blocks that hang over the middle top area — the nameplates dodge them.</summary>
        private IEnumerable<VisualElement> TopBlocks()
        {
            // The banner is always yielded; the prompts only while displayed.
            yield return banner;
            if (infoPrompt.resolvedStyle.display == DisplayStyle.Flex)
            {
                yield return infoPrompt;
            }
            if (answerPrompt.resolvedStyle.display == DisplayStyle.Flex)
            {
                yield return answerPrompt;
            }
        }

        private Plate CreatePlate()
        {
            var plate = new Plate
            {
                Name = UiKit.Text("", "dc-nameplate-name"),
                Character = UiKit.Text("", "dc-badge"),
                Role = UiKit.Text("", "dc-badge"),
                Life = UiKit.Box("dc-pips"),
                Info = UiKit.Text("", "dc-small"),
                Equipment = UiKit.Text("", "dc-equip"),
                Stripe = UiKit.Box("dc-plate-stripe"),
                Rank = UiKit.Box("dc-rank-icon", "dc-rank-icon--plate"),
                Level = UiKit.Text("", "dc-plate-level"),
                Title = UiKit.Text("", "dc-plate-title"),
            };
            // Rank, level and title stay hidden until RefreshNameplates finds a profile.
            UiKit.Show(plate.Rank, false);
            UiKit.Show(plate.Level, false);
            UiKit.Show(plate.Title, false);
            plate.Root = UiKit.Box("dc-nameplate").With(
                plate.Stripe,
                UiKit.Box("dc-row").With(plate.Rank, plate.Name, plate.Level),
                plate.Title,
                UiKit.Box("dc-row", "dc-wrap").With(plate.Character, plate.Role),
                plate.Life,
                plate.Info,
                plate.Equipment);
            UiKit.IgnorePicking(plate.Root);
            // The tooltip reads PlayerId at hover time, so it follows whichever player the plate
            // is bound to and shows nothing for an unbound plate.
            HookBio(plate.Character, () =>
            {
                var view = Session?.View;
                if (view == null || plate.PlayerId < 0 || plate.PlayerId >= view.Players.Count)
                {
                    return null;
                }
                return view.Players[plate.PlayerId].Character;
            });
            plateLayer.Add(plate.Root);
            return plate;
        }

        // ---- floating whisper: a ghost's words, private and only for you --------------

        private void ShowWhisper(string ghost, string words)
        {
            // The whisper box is built on first use and reused after that.
            if (whisperBox == null)
            {
                whisperFrom = UiKit.Text("", "dc-whisper-from");
                whisperWords = UiKit.Text("", "dc-whisper-words");
                whisperBox = UiKit.Box("dc-whisper").With(whisperFrom, whisperWords);
                whisperBox.pickingMode = PickingMode.Ignore;
                layer.Add(whisperBox);
            }
            UiKit.SetLabel(whisperFrom, Loc.F("{0}'s ghost whispers in your ear", ghost));
            UiKit.SetLabel(whisperWords, "“" + words + "”");
            // A new whisper replaces the text and restarts the full six seconds.
            whisperUntil = Time.unscaledTime + WhisperSeconds;
        }

        private void RefreshToast(IGameSession s)
        {
            // The whisper is only switched on and off here, through a class, while the time
            // remains.
            whisperBox?.EnableInClassList("dc-whisper--on", Time.unscaledTime < whisperUntil);
            // While aiming, input messages are suppressed but still recorded below, so the same
            // message is not toasted when aiming ends.
            string message = input.IsAiming ? null : input.LastMessage; // while aiming, the target prompt speaks
            // A message is toasted when its text changes or its serial moves, so a repeated
            // identical message still shows.
            if (message != null && (message != lastInputMessage || input.MessageSerial != lastMessageSerial))
            {
                ShowToast(message);
            }
            lastInputMessage = message;
            lastMessageSerial = input.MessageSerial;
            // Session errors are toasted only when the serial moves past the one already seen.
            if (s.LastError != null && s.ErrorSerial != lastErrorSerial)
            {
                ShowToast(s.LastError);
            }
            lastErrorSerial = s.ErrorSerial;
            // Opacity is switched on or off only; the toast text stays in place after it expires.
            toast.style.opacity = Time.unscaledTime < toastUntil ? 1f : 0f;
        }

        private void ShowToast(string text)
        {
            // The text is unpacked first, so messages arriving in the wire's packed form are shown
            // as readable text.
            UiKit.SetLabel(toast, Loc.Unpack(text)); // the wire's special pieces say the reader's numbers
            toastUntil = Time.unscaledTime + ToastSeconds;
        }

        private void RefreshGameOver(PlayerView view)
        {
            var client = (Session as NetGameSession)?.Client;
            // The connection to the host ended before the game did: that's the end screen.
            if (client != null && client.HostLost && view.Phase != Phase.GameOver)
            {
                UiKit.Show(gameOverLayer, true);
                if (gameOverFilled)
                {
                    return;
                }
                gameOverFilled = true;
                UiKit.SetLabel(resultTitle, "Game interrupted");
                UiKit.SetLabel(resultWinner, "The connection to the host ended");
                UiKit.SetLabel(resultReason, "The host closed the game or the connection was lost. The game can't go on without the host.");
                resultPlayers.Clear();
                resultStory.Clear();
                UiKit.Show(resultStory, false);
                UiKit.Show(statsButton, false);
                UiKit.Show(resultPrimary, false);
                UiKit.Show(resultWait, false);
                return;
            }
            // The end screen needs both the game-over phase and a result object.
            bool over = view.Phase == Phase.GameOver && view.Result != null;
            UiKit.Show(gameOverLayer, over);
            // Filled once per game; Reset clears the flag for the next one.
            if (!over || gameOverFilled)
            {
                return;
            }
            gameOverFilled = true;
            var result = view.Result;
            bool won = result.WinnerIds.Contains(view.ViewerId);
            UiKit.SetLabel(resultTitle, won ? "You won!" : "You lost");
            UiKit.SetLabel(resultWinner, Loc.F("Winners: {0}", Loc.T(RoleNames.Plural(result.WinningRole))));
            UiKit.SetLabel(resultReason, EventText.Reason(result.Reason));
            resultPlayers.Clear();
            foreach (var p in view.Players)
            {
                // "You" only means you on your own screen: everywhere else the name is the name.
                string name = p.Id != view.ViewerId || p.Name == "You" ? p.Name : Loc.F("{0} (you)", p.Name);
                string role = p.Role == null ? "?" : RoleNames.Name(p.Role.Value);
                resultPlayers.Add(UiKit.Box("dc-row").With(
                    UiKit.Text(name, "dc-text", "dc-grow"),
                    UiKit.Text(p.Character?.Name ?? "", "dc-small"),
                    UiKit.Text(role, "dc-badge", "dc-badge--" + (p.Role?.ToString() ?? "hidden")),
                    UiKit.Text(p.IsAlive ? "survived" : "fell", "dc-small")));
            }
            // Each new end screen opens on the story, not the statistics.
            showStats = false;
            statsButton.text = Loc.T("Statistics");
            UiKit.Show(statsButton, true);
            FillStory(view);
            resultPrimary.text = Loc.T("Rematch");
            // Exactly one of the rematch button and the waiting line shows, depending on whether
            // this side can start a rematch.
            UiKit.Show(resultPrimary, controller.CanRematch);
            UiKit.Show(resultWait, !controller.CanRematch);
        }

        private static Label Plain(string text, params string[] classes)
        {
            // The label is created empty and the text is assigned directly, instead of being
            // passed to UiKit.Text, for names and lines that are already formatted.
            var l = UiKit.Text("", classes);
            l.text = text;
            return l;
        }

        private void ToggleStats()
        {
            showStats = !showStats;
            statsButton.text = Loc.T(showStats ? "The story" : "Statistics");
            // storyView is set by FillStory; before the first end screen the toggle only changes
            // the button text.
            if (storyView != null)
            {
                FillStory(storyView);
            }
        }

        private void FillStats(PlayerView view)
        {
            resultStory.Clear();
            resultStory.Add(UiKit.Text("Statistics", "dc-story-head"));
            foreach (var p in view.Players)
            {
                // Stats come from the story fed by AddEvents, looked up by player id.
                var s = story.StatsOf(p.Id);
                string name = p.Name == "You" ? Loc.T("You") : p.Id == view.ViewerId ? Loc.F("{0} (you)", p.Name) : p.Name;
                string role = p.Role == null ? "?" : RoleNames.Name(p.Role.Value);
                resultStory.Add(UiKit.Box("dc-row", "dc-story-row").With(
                    Plain(name, "dc-text", "dc-grow"),
                    UiKit.Text(p.Character?.Name ?? "", "dc-small"),
                    UiKit.Text(role, "dc-badge", "dc-badge--" + (p.Role?.ToString() ?? "hidden"))));
                string line = Loc.F("Turns {0} · shots {1} · hits {2} · lives taken {3} · lives lost {4}", s.Turns, s.Shots, s.Hits, s.LivesTaken, s.LivesLost) + "\n"
                            + Loc.F("Takedowns {0} · dodges {1} · items used {2}", s.Takedowns, s.Dodges, s.ItemsUsed);
                // The most-used item is added only when the story recorded one.
                if (s.FavouriteItem != null)
                {
                    line += " · " + Loc.F("most used: {0} ×{1}", Loc.T(s.FavouriteItem), s.FavouriteCount);
                }
                resultStory.Add(Plain(line, "dc-small", "dc-stats-line"));
            }
            UiKit.Show(resultStory, true);
        }

        private void FillStory(PlayerView view)
        {
            storyView = view;
            // The stats view replaces the story in the same scroll area.
            if (showStats)
            {
                FillStats(view);
                return;
            }

            string NameOf(int id)
            {
                // Ids outside the player list, such as -1 for no actor, print as "?".
                if (id < 0 || id >= view.Players.Count)
                {
                    return "?";
                }
                var p = view.Players[id];
                return p.Name == "You" ? Loc.T("You") : p.Id == view.ViewerId ? Loc.F("{0} (you)", p.Name) : p.Name;
            }

            resultStory.Clear();
            var awards = story.Awards();
            if (awards.Count > 0)
            {
                resultStory.Add(UiKit.Text("Awards", "dc-story-head"));
                foreach (var a in awards)
                {
                    var (title, format) = AwardText(a.Kind);
                    resultStory.Add(UiKit.Box("dc-row", "dc-story-row").With(
                        Plain("★ " + Loc.T(title), "dc-story-award"),
                        Plain(NameOf(a.Player), "dc-text", "dc-grow"),
                        Plain(Loc.F(format, a.Value), "dc-small")));
                }
            }
            var moments = story.Moments();
            if (moments.Count > 0)
            {
                resultStory.Add(UiKit.Text("How it went", "dc-story-head"));
                foreach (var m in moments)
                {
                    resultStory.Add(UiKit.Box("dc-row", "dc-story-row").With(
                        Plain(Loc.F("Turn {0}", m.Turn), "dc-small", "dc-story-turn"),
                        Plain(MomentText(m, NameOf), "dc-text", "dc-grow")));
                }
            }
            // The scroll area is hidden when there are neither awards nor moments.
            UiKit.Show(resultStory, awards.Count + moments.Count > 0);
        }

        private static (string Title, string Format) AwardText(MatchStory.AwardKind kind) => kind switch
        {
            MatchStory.AwardKind.Gunslinger => ("Top Gun", "Lives taken: {0}"),
            MatchStory.AwardKind.Undertaker => ("The Undertaker's Delight", "Takedowns: {0}"),
            MatchStory.AwardKind.EagleEye => ("Sharp Eyes", "Cheats caught: {0}"),
            MatchStory.AwardKind.NineLives => ("Nine Lives", "Saved at the last moment: {0}×"),
            MatchStory.AwardKind.Slippery => ("Slippery as an Eel", "Dodges: {0}"),
            MatchStory.AwardKind.ToughHide => ("Tough Hide", "Hits taken: {0} – still standing"),
            MatchStory.AwardKind.LadyLuck => ("Lady Luck's Favourite", "Lucky spins: {0}"),
            MatchStory.AwardKind.Jinxed => ("Jinxed", "Unlucky spins: {0}"),
            _ => ("False Alarm", "Wrong accusations: {0}"),
        };

        private static string MomentText(MatchStory.Moment m, System.Func<int, string> name)
        {
            var actor = name(m.Actor);
            var target = name(m.Target);
            return m.Kind switch
            {
                MatchStory.MomentKind.FirstBlood => Loc.F("{0} draws first blood from {1}", actor, target),
                MatchStory.MomentKind.Takedown => m.Actor < 0 || m.Actor == m.Target ? Loc.F("{0} falls", target) : Loc.F("{0} takes down {1}", actor, target),
                MatchStory.MomentKind.CaughtCheating => Loc.F("{0} catches {1} with something up the sleeve", actor, target),
                MatchStory.MomentKind.BibleSaved => Loc.F("A Pocket Bible stops the bullet meant for {0}", actor),
                MatchStory.MomentKind.Revived => Loc.F("{0} rises from the grave", target),
                MatchStory.MomentKind.TrapSprung => Loc.F("{0} steps into the bear trap of {1}", target, actor),
                _ => Loc.F("High Noon: {0} and {1} walk out into the street", actor, target),
            };
        }

        #endregion
    }
}
