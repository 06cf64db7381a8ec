/*
 * Turns a match's events into profile progress and shows that progress. ProgressTracker takes each
 * batch of game events and feeds it to MatchAchievements. It also counts the viewer's turns,
 * takedowns and placement, and on GameOver books one MatchSummary per game into
 * PlayerProfile.Current; nothing is booked while an active AutoPilot is found. MatchXpPanel
 * listens to PlayerProfile.MatchBooked, lists the XP lines and animates the bar from the old XP to
 * the new, announcing level-ups, new ranks and unlocks. ProfileCard shows the current rank, level
 * and career numbers, and RanksOverlay lists every tier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuaviVex.Core;
using QuaviVex.Core.Net;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// Feeds the match's events to the achievements and books the finished match into the player's profile.
    /// </summary>
    internal sealed class ProgressTracker
    {
        private readonly GameController controller;
        /// <summary>
        /// Counted for the viewer's seat and reset on GameStarted: turns it began, others it
        /// eliminated, eliminations so far, and its placement, set when it falls.
        /// </summary>
        private int turns, takedowns, fallen, myPlace;
        /// <summary>
        /// Set when a HighNoon event names the viewer as actor or target; it only matters if the
        /// viewer also wins.
        /// </summary>
        private bool noonWithMe;
        /// <summary>While the autopilot plays, nothing is earned or booked.</summary>
        private AutoPilot pilot; private bool pilotLooked;
        private bool Counts
        {
            get
            {
                // The scene is searched only on first use; a null result is kept too, so an
                // AutoPilot created later isn't found.
                if (!pilotLooked) { pilot = UnityEngine.Object.FindAnyObjectByType<AutoPilot>(); pilotLooked = true; }
                return pilot == null || !pilot.Active;
            }
        }
        private readonly MatchAchievements achievements = new MatchAchievements();
        /// <summary>
        /// Game number last booked; -1 before any, since it is compared with controller.GameNumber.
        /// </summary>
        private int bookedGame = -1;
        /// <summary>Achievements earned this game, booked with the match.</summary>
        private readonly List<string> newThisGame = new List<string>();

        public ProgressTracker(GameController controller) { this.controller = controller; }

        /// <summary>What the achievements need to know about the table.</summary>
        private MatchContext Context()
        {
            // Outside an online NetGameSession the context keeps its defaults apart from Online.
            MatchContext context = new MatchContext { Online = controller.CurrentMode == GameController.Mode.Online };
            if (context.Online && controller.Session is NetGameSession online)
            {
                context.Humans = System.Math.Max(1, online.Client.LobbyNames.Count);
                context.Host = controller.Online?.Host != null;
                // Any game number above 0 counts as a rematch.
                context.Rematch = online.Client.GameNumber > 0;
                // The viewer's own seat is skipped, so only another player marked Carrier sets
                // MetCarrier.
                foreach (KeyValuePair<int, PublicProfile> seat in online.Client.Profiles)
                    if (seat.Key != online.View?.ViewerId && seat.Value != null && seat.Value.Carrier)
                        context.MetCarrier = true;
            }
            return context;
        }

        /// <summary>The player sent a chat message.</summary>
        public void Said()
        {
            PlayerView view = controller.Session?.View;
            // No view, or a spectating viewer (id below 0), earns nothing.
            if (view == null || view.ViewerId < 0) return;
            PublicPlayerInfo me = view.Self;
            // The flag passed is true only while the viewer is alive, the game isn't over and Jail
            // is among the viewer's equipment.
            achievements.Said(me.IsAlive && view.Phase != Phase.GameOver && Rules.HasEquipment(me, CardEffect.Jail));
            Apply();
        }

        public void Haunted() { achievements.Haunted(); Apply(); }

        /// <summary>Books what the achievements earned so far into the profile, unless the autopilot plays.</summary>
        private void Apply()
        {
            // Drained before the check, so progress made while the autopilot plays is emptied, not
            // held back.
            AchievementProgress drained = achievements.Drain();
            if (!Counts) return; // no XP, and no achievement later either

            // ApplyProgress yields the achievements newly earned; their ids travel with this
            // game's summary.
            foreach (AchievementDef earned in PlayerProfile.Current.ApplyProgress(drained)) newThisGame.Add(earned.Id);
        }

        public void OnEvents(IReadOnlyList<GameEvent> events)
        {
            PlayerView view = controller.Session?.View;
            if (view == null) return;
            int me = view.ViewerId;

            // Cleared in a pass before Feed, not in the switch below, so achievements earned in
            // the same batch as GameStarted aren't wiped afterwards.
            foreach (GameEvent ev in events)
                if (ev.Type == GameEventType.GameStarted) newThisGame.Clear();

            // Spectators (id below 0) feed no achievements but still reach Book, which ignores
            // them.
            if (me >= 0)
            {
                achievements.Feed(events, view, Context());
                Apply();
            }

            foreach (GameEvent ev in events)
            {
                switch (ev.Type)
                {
                    // A new game in the batch resets every counter before its later events are
                    // counted.
                    case GameEventType.GameStarted: turns = takedowns = fallen = myPlace = 0; noonWithMe = false; break;
                    case GameEventType.TurnStarted: if (ev.Actor == me) turns++; break;
                    case GameEventType.PlayerEliminated:
                        if (ev.Actor == me && ev.Target != me) takedowns++;
                        // Placement counts from the bottom before fallen grows: 5 players, 2
                        // already out, viewer out next → 5 - 2 = 3rd place.
                        if (ev.Target == me) myPlace = view.Players.Count - fallen;
                        fallen++;
                        break;
                    case GameEventType.HighNoon: if (ev.Actor == me || ev.Target == me) noonWithMe = true; break;
                    // Final Boot Hill progress is applied before Book, so achievements earned at
                    // the end are in the summary's list.
                    case GameEventType.GameOver: if (me >= 0) { achievements.BootHillDone(controller.BootHill); Apply(); } Book(view); break;
                }
            }
        }

        private void Book(PlayerView view)
        {
            // OnEvents can see the same GameOver twice; book the game once.
            if (bookedGame == controller.GameNumber || view.Result == null || view.ViewerId < 0) return;
            // Marked booked before the autopilot check, so a repeated GameOver is refused either
            // way.
            bookedGame = controller.GameNumber;
            if (!Counts) return; // an AI takes the seat, the game counts for nobody's record

            // Won when the viewer's id is among the winners.
            bool won = view.Result.WinnerIds.Contains(view.ViewerId);
            // Placement: alive and won is 1, alive and lost is 2, and fallen takes myPlace, raised
            // to 1 when it stayed 0. The achievement ids are copied, so a later Clear leaves the
            // booked list intact.
            PlayerProfile.Current.BookMatch(new MatchSummary
            {
                Won = won,
                Survived = view.Self.IsAlive,
                Takedowns = takedowns,
                TurnsPlayed = turns,
                WonHighNoon = won && noonWithMe,
                Online = controller.CurrentMode == GameController.Mode.Online,
                CharacterId = view.Self.Character?.Id,
                Role = view.Self.Role,
                FreeForAll = view.Config.FreeForAll,
                TablePlayers = view.Players.Count,
                Placement = view.Self.IsAlive ? (won ? 1 : 2) : Math.Max(1, myPlace),
                BootHillCalls = controller.BootHill.NextCalls,
                BootHillSideXp = controller.BootHill.SideXpEarned,
                Achievements = new List<string>(newThisGame)
            });
        }
    }

    /// <summary>Title, level, XP bar, a few career numbers; opens the ranks list.</summary>
    internal sealed class ProfileCard
    {
        private readonly VisualElement layer;
        private readonly VisualElement icon;
        private readonly Label tierName, level, xpText, stats, title;
        private readonly XpBar bar;
        /// <summary>
        /// XP at the last redraw; -1 forces the next visible Refresh to draw.
        /// </summary>
        private long shownXp = -1;

        public ProfileCard(VisualElement root, Action openRanks, Action openProfile)
        {
            layer = UiKit.Layer("Profile");
            VisualElement panel = UiKit.Box("dc-panel", "dc-profile");
            icon = UiKit.Box("dc-rank-icon", "dc-rank-icon--card");
            tierName = UiKit.Text("", "dc-profile-tier");
            level = UiKit.Text("", "dc-profile-level");
            bar = new XpBar();
            xpText = UiKit.Text("", "dc-small", "dc-profile-xp");
            stats = UiKit.Text("", "dc-small", "dc-muted");
            title = UiKit.Text("", "dc-profile-title");
            UiKit.With(panel,
                UiKit.With(UiKit.Box("dc-row", "dc-profile-head"), icon,
                    UiKit.With(UiKit.Box("dc-grow"), tierName, level, title)),
                bar.Root, xpText, stats,
                UiKit.With(UiKit.Box("dc-row"),
                    Grow(UiKit.Button("Profile & Wardrobe", openProfile, "dc-button--small")),
                    UiKit.Button("Ranks", openRanks, "dc-button--secondary", "dc-button--small")));
            layer.Add(panel);
            root.Add(layer);
        }

        private static VisualElement Grow(VisualElement e) { e.style.flexGrow = 1; return e; }

        /// <summary>
        /// Changes that leave XP the same, such as the equipped title, only show after this.
        /// </summary>
        public void Invalidate() => shownXp = -1;

        public void Refresh(bool visible)
        {
            // While hidden nothing is drawn and shownXp stays, so the redraw happens on the next
            // visible call.
            UiKit.Show(layer, visible);
            if (!visible) return;
            PlayerProfile profile = PlayerProfile.Current;
            if (profile.Xp == shownXp) return;
            shownXp = profile.Xp;

            RankTier tier = profile.Tier;
            RankIcons.Set(icon, tier);
            UiKit.SetLabel(tierName, tier.Name);
            // MaxLevel is the cap.
            UiKit.SetLabel(level, profile.Level >= Progression.MaxLevel
                ? Loc.F("Level {0} · MAX", profile.Level)
                : Loc.F("Level {0}", profile.Level));
            // Progress gives the XP into the current level and that level's span; span 0 means the
            // cap, drawn as a full bar with the total.
            var (into, span) = Progression.Progress(profile.Xp);
            // into 150 of span 600 fills a quarter.
            bar.Set(span > 0 ? (float)into / span : 1f);
            UiKit.SetLabel(xpText, span > 0
                ? UiKit.N(into) + " / " + UiKit.N(span) + " XP"
                : Loc.F("{0} XP – the top of the West", UiKit.N(profile.Xp)));
            UiKit.SetLabel(stats, Loc.F("Games {0} · Wins {1} · Takedowns {2}", profile.Games, profile.Wins, profile.Takedowns));
            CosmeticItem equipped = profile.Title;
            // A title shows in quotes only when one is equipped and it isn't the empty item.
            UiKit.SetLabel(title, equipped is { IsNone: false } ? "“" + Loc.T(equipped.Name, true) + "”" : "");
            UiKit.Show(title, equipped is { IsNone: false });
        }
    }

    /// <summary>Every rank tier, its badge and what it takes.</summary>
    internal sealed class RanksOverlay
    {
        private readonly VisualElement layer;
        private readonly VisualElement list;
        public bool IsOpen { get; private set; }

        public RanksOverlay(VisualElement root)
        {
            layer = UiKit.Layer("Ranks");
            layer.AddToClassList("dc-dim");
            layer.pickingMode = PickingMode.Position;
            list = new ScrollView();
            list.AddToClassList("dc-ranks-list");
            layer.Add(UiKit.With(UiKit.Box("dc-panel", "dc-panel--solid", "dc-ranks"),
                UiKit.Text("RANKS OF THE WEST", "dc-title"),
                UiKit.Text("Every match earns XP. Every ten levels a new title and badge – up to level 100.", "dc-subtitle"),
                list,
                UiKit.Button("Close", Close, "dc-button--secondary")));
            UiKit.Show(layer, false);
            root.Add(layer);
        }

        /// <summary>
        /// Rebuilt on each open so the mine and locked marks follow the current profile.
        /// </summary>
        public void Open() { Fill(); IsOpen = true; UiKit.Show(layer, true); }
        public void Close() { IsOpen = false; UiKit.Show(layer, false); }

        private void Fill()
        {
            // Cleared first so rows from an earlier open aren't duplicated.
            list.Clear();
            PlayerProfile profile = PlayerProfile.Current;
            IReadOnlyList<RankTier> tiers = Progression.Tiers;
            for (int i = 0; i < tiers.Count; i++)
            {
                RankTier tier = tiers[i];
                // A tier ends one level below the next tier's start (next at 21 → ends at 20). The
                // last tier ends at MaxLevel.
                int to = i + 1 < tiers.Count ? tiers[i + 1].MinLevel - 1 : Progression.MaxLevel;
                // A tier covering one level reads "Level N" instead of a range.
                string span = tier.MinLevel == to ? Loc.F("Level {0}", tier.MinLevel) : Loc.F("Levels {0}–{1}", tier.MinLevel, to);
                long fromXp = Progression.TotalXpFor(tier.MinLevel);
                bool mine = profile.Tier == tier;
                // Tiers up to the player's level count as reached; the rest are marked locked.
                bool reached = profile.Level >= tier.MinLevel;
                VisualElement row = UiKit.With(UiKit.Box("dc-rank-row"),
                    RankIcons.Badge(tier, "dc-rank-icon--row"),
                    UiKit.With(UiKit.Box("dc-grow"),
                        UiKit.Text(tier.Name, "dc-rank-name"),
                        UiKit.Text(span + " · " + Loc.F("from {0} XP", UiKit.N(fromXp)), "dc-small"),
                        UiKit.Text(tier.Motto, "dc-small", "dc-muted")));
                row.EnableInClassList("dc-rank-row--mine", mine);
                row.EnableInClassList("dc-rank-row--locked", !reached);
                list.Add(row);
            }
        }
    }

    /// <summary>
    /// The breakdown of the match just ended – what you cost or earned and why – then a visible bar
    /// filling towards the next level, climbing through any level between, the rank swapping out for a
    /// new badge, anything newly unlocked announced.
    /// </summary>
    internal sealed class MatchXpPanel
    {
        public readonly VisualElement Root;
        private readonly VisualElement lines, icon;
        private readonly Label total, level, banner, unlocks;
        private readonly XpBar bar;
        private long fromXp, toXp;
        /// <summary>
        /// Highest level already announced; only levels above it raise the banner.
        /// </summary>
        private int shownLevel;
        /// <summary>
        /// Below 0 while idle, when Animate does nothing.
        /// </summary>
        private float startTime = -1f;

        public MatchXpPanel()
        {
            Root = UiKit.Box("dc-matchxp");
            lines = UiKit.Box("dc-matchxp-lines");
            total = UiKit.Text("", "dc-matchxp-total");
            icon = UiKit.Box("dc-rank-icon", "dc-rank-icon--small");
            level = UiKit.Text("", "dc-text");
            bar = new XpBar("dc-xpbar--wide");
            banner = UiKit.Text("", "dc-levelup");
            unlocks = UiKit.Text("", "dc-small", "dc-unlocks");
            UiKit.With(Root,
                lines, total,
                UiKit.With(UiKit.Box("dc-row", "dc-matchxp-level"), icon,
                    UiKit.With(UiKit.Box("dc-grow"), level, bar.Root)),
                banner, unlocks);
            UiKit.Show(Root, false);
            // A static event: Detach has to run before the panel is dropped, or the event keeps it
            // referenced and keeps calling OnBooked.
            PlayerProfile.MatchBooked += OnBooked;
        }

        public void Hide() { UiKit.Show(Root, false); startTime = -1f; }

        public void Detach() => PlayerProfile.MatchBooked -= OnBooked;

        /// <summary>
        /// Translates a line of the breakdown; lines carrying numbers are matched to their keys first.
        /// In English the line stays as written.
        /// </summary>
        private static string XpLabel(string label)
        {
            if (Loc.Current == Language.English || string.IsNullOrEmpty(label)) return label;
            // "Finished 3rd of 5" becomes the key "Finished {0}. of {1}" with 3 and 5.
            Match finished = Finished.Match(label);
            if (finished.Success) return Loc.F("Finished {0}. of {1}", finished.Groups[1].Value, finished.Groups[2].Value);
            Match counted = Counted.Match(label);
            // A whole-label translation wins; otherwise "Takedowns (2)" is looked up as "Takedowns
            // ({0})" with 2.
            if (counted.Success && !Loc.Has(label)) return Loc.F(counted.Groups[1].Value + " ({0})", counted.Groups[2].Value);
            return Loc.T(label, true);
        }

        private void OnBooked(List<XpLine> got, int before, int after)
        {
            lines.Clear();
            foreach (XpLine line in got)
            {
                lines.Add(UiKit.With(UiKit.Box("dc-row"),
                    UiKit.Text(XpLabel(line.Label), "dc-small", "dc-grow"),
                    UiKit.Text((line.Xp >= 0 ? "+" : "") + line.Xp + " XP", "dc-small", line.Xp >= 0 ? "dc-xp-plus" : "dc-xp-minus")));
            }
            int sum = Progression.Sum(got);
            UiKit.SetLabel(total, $"+{sum} XP");

            toXp = PlayerProfile.Current.Xp;
            // A loss never runs the bar backwards: toXp 1200 with sum 150 starts at 1050, and with
            // sum -30 at 1200.
            fromXp = toXp - Math.Max(0, sum);
            shownLevel = Progression.LevelFor(fromXp);
            UiKit.SetLabel(banner, "");
            banner.RemoveFromClassList("dc-levelup--on");
            UiKit.SetLabel(unlocks, "");
            UiKit.Show(unlocks, false);
            // Unscaled time keeps the animation going while Time.timeScale is 0, as in the offline
            // pause.
            startTime = Time.unscaledTime;
            UiKit.Show(Root, true);
            // Draws the first frame at once; later frames need Animate called again until
            // startTime returns to -1.
            Animate();
        }

        public void Animate()
        {
            if (startTime < 0f) return;
            // 0.4 s hold, then a 1.6 s eased fill: 1.2 s after start → (1.2-0.4)/1.6 = 0.5, which
            // SmoothStep keeps at 0.5.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.unscaledTime - startTime - 0.4f) / 1.6f));
            long xp = fromXp + (long)((toXp - fromXp) * t);
            int currentLevel = Progression.LevelFor(xp);
            RankTier tier = Progression.TierFor(currentLevel);
            RankIcons.Set(icon, tier);
            var (into, span) = Progression.Progress(xp);
            bar.Set(span > 0 ? (float)into / span : 1f);
            string tierName = Loc.T(tier.Name, true);
            UiKit.SetLabel(level, tierName + " · " + Loc.F("Level {0}", currentLevel) + " · " + (span > 0 ? UiKit.N(into) + " / " + UiKit.N(span) + " XP" : "MAX"));

            // One call can cross several levels; the banner then shows the level reached.
            if (currentLevel > shownLevel)
            {
                // Compared by reference against the tier of the last announced level.
                bool newRank = !ReferenceEquals(Progression.TierFor(shownLevel), tier);
                shownLevel = currentLevel;
                UiKit.SetLabel(banner, newRank ? Loc.F("NEW RANK: {0}!", tierName.ToUpperInvariant()) : Loc.F("LEVEL UP! Level {0}", currentLevel));
                banner.AddToClassList("dc-levelup--on");

                List<string> got = new List<string>();
                // Lists every item unlocked from the starting level up to now, so later level-ups
                // repeat earlier unlocks along with the new ones.
                for (int reached = Progression.LevelFor(fromXp) + 1; reached <= currentLevel; reached++)
                    foreach (CosmeticItem item in Cosmetics.UnlockedAt(reached))
                        got.Add(item.Slot == CosmeticSlot.Title ? Loc.F("title “{0}”", Loc.T(item.Name, true)) : Loc.T(item.Name, true));
                UiKit.SetLabel(unlocks, got.Count > 0 ? Loc.F("New in the wardrobe: {0}", string.Join(", ", got)) : "");
                UiKit.Show(unlocks, got.Count > 0);
            }

            // Done at the end of the fill; further calls return at once.
            if (t >= 1f) startTime = -1f;
        }

        /// <summary>"Finished {0}. of {1}" and "{0} ({1})" are the keys a reading of the breakdown is built from.</summary>
        private static readonly Regex Counted = new Regex(@"^(.*) \((\d+)\)$");
        /// <summary>
        /// \w* takes the ordinal ending, so "Finished 3rd of 5" yields 3 and 5.
        /// </summary>
        private static readonly Regex Finished = new Regex(@"^Finished (\d+)\w* of (\d+)$");
    }
}
