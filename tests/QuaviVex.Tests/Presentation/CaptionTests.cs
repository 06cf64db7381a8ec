/*
 * Checks the text layer against events and requests produced by real Core games rather than
 * hand-built ones. A table of rows pairs a predicate that picks an event with the expected log
 * line and caption kind. The first test finds each row's first match across two bot games and
 * compares EventText.Describe and ActionCaptions.KindOf, the latter reached by reflection. Another
 * test plays an offline free-for-all through LocalGameSession, collecting each distinct request
 * kind and counting how long bots hold the High Noon opening. Further tests cover the free-for-all
 * fall line and an achievement earned through the running scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using QuaviVex.Core;
using QuaviVex.Core.Bots;
using QuaviVex.Presentation;
using QuaviVex.Tests.Core;
using Xunit;

namespace QuaviVex.Tests.Presentation
{
    /// <summary>The log line (EventText) and the caption kind (ActionCaptions.KindOf) for the events a
    /// real Core game emits, and the request sentences a live game asks.</summary>
    public class CaptionTests
    {
        /// <summary>
        /// Looks up the internal type by its full name in the assembly that holds EventText. If
        /// that name stops resolving, GetType returns null and this static initializer throws,
        /// failing every test in the class.
        /// </summary>
        static readonly MethodInfo KindOfMethod = typeof(EventText).Assembly
            .GetType("QuaviVex.Presentation.UI.ActionCaptions").GetMethod("KindOf");
        // ActionCaptions is internal: its Kind is read by name ("Shot", "Hit"…; null = no caption).
        static string KindOf(GameEvent e) => KindOfMethod.Invoke(null, new object[] { e })?.ToString();

        /// <summary>One expectation: the first event of a bot game that <c>Is</c> picks, read by a
        /// bystander (or by its actor when only the actor sees it), gives this line and caption.</summary>
        sealed record Row(string What, Func<GameEvent, bool> Is, Func<GameEvent, Func<int, string>, string> Line, string Caption);

        /// <summary>
        /// A card play of the given effect aimed at a player (Target ≥ 0) and carrying no Text, so
        /// a play whose Text is set does not match a row built on Played.
        /// </summary>
        static bool Played(GameEvent e, CardEffect effect) =>
            e.Type == GameEventType.CardPlayed && e.Card?.Def.Effect == effect && e.Target >= 0 && e.Text == null;

        /// <summary>
        /// Each Line is only a prefix: the test checks StartsWith, so text Describe appends after
        /// it goes unchecked. Names come through the n callback from the viewer's view. A null
        /// Caption demands that KindOf returns null, so that event shows no caption.
        /// </summary>
        static readonly Row[] Rows =
        {
            new("shot", e => e.Type == GameEventType.Fired && !e.Flag, (e, n) => $"{n(e.Actor)} fires at {n(e.Target)}!", "Shot"),
            new("noon shot", e => e.Type == GameEventType.Fired && e.Amount == 1, (e, n) => $"{n(e.Actor)} is quicker and fires at {n(e.Target)}.", "Shot"),
            new("hit", e => e.Type == GameEventType.Damaged && e.Amount == 1, (e, n) => $"{n(e.Target)} lost a life.", "Hit"),
            new("dodge", e => e.Type == GameEventType.Responded && e.Card?.Def.Effect == CardEffect.Dodge, (e, n) => $"{n(e.Actor)} answered: Dodge.", "Duck"),
            new("fire back", e => e.Type == GameEventType.Responded && e.Text == "fireback", (e, n) => $"{n(e.Actor)} accepts the challenge – High Noon!", "Shot"),
            new("back down", e => e.Type == GameEventType.Responded && e.Text == "backdown", (e, n) => $"{n(e.Actor)} backs down – that's a life, but the chambers stay loaded.", "Duck"),
            new("hired gun", e => Played(e, CardEffect.HiredGun), (e, n) => $"{n(e.Actor)} pays a hired gun – who turns on {n(e.Target)}!", "Shot"),
            new("blast", e => Played(e, CardEffect.Blast), (e, n) => $"{n(e.Actor)} lights Blasting Powder and throws it at {n(e.Target)}!", "Shot"),
            new("knife", e => e.Type == GameEventType.CardPlayed && e.Text == "throw", (e, n) => $"{n(e.Actor)} throws a Bowie Knife at {n(e.Target)}!", "Shot"),
            new("duel", e => Played(e, CardEffect.Duel), (e, n) => $"{n(e.Actor)} played High Noon on {n(e.Target)}.", "Shot"),
            new("mirror", e => Played(e, CardEffect.Mirror), (e, n) => $"{n(e.Actor)} sneaks a look at {n(e.Target)} in a pocket mirror.", "Cheat"),
            new("hush money", e => Played(e, CardEffect.Bribe), (e, n) => $"{n(e.Actor)} slides a pouch of gold over to {n(e.Target)} – Hush Money. Everyone saw it.", "Cheat"),
            new("sticky fingers", e => Played(e, CardEffect.StickyFingers), (e, n) => $"{n(e.Actor)} slips a hand into {n(e.Target)}'s pocket…", "Steal"),
            new("holy cross", e => Played(e, CardEffect.Cross), (e, n) => $"{n(e.Actor)} holds a Holy Cross over {n(e.Target)}'s body…", "Risen"),
            new("snake oil", e => e.Type == GameEventType.CardPlayed && e.Card?.Def.Effect == CardEffect.SnakeOil, (e, n) => $"{n(e.Actor)} uncorks a bottle of Snake Oil…", "Heal"),
            new("lamp out", e => e.Type == GameEventType.CardPlayed && e.Card?.Def.Effect == CardEffect.Blackout, (e, n) => $"{n(e.Actor)} knocks the lamp over – the saloon goes dark!", "Item"),
            new("rattlesnake", e => e.Type == GameEventType.CardEquipped && e.Card.Def.Effect == CardEffect.Rattlesnake, (e, n) => $"{n(e.Actor)} slips a Rattlesnake into {n(e.Target)}'s boot!", "Item"),
            new("hogtie spin", e => e.Type == GameEventType.CardFlipped && e.Text == "jail" && !e.Flag, (e, n) => $"Hogtied ({n(e.Actor)}): the cylinder stops on chamber {e.Amount} – still tied up.", "Ropes"),
            new("hogtied turn", e => e.Type == GameEventType.JailSkipped, (e, n) => $"Hogtied: {n(e.Actor)} skips the turn.", "Ropes"),
            new("roulette", e => e.Type == GameEventType.DynamitePassed, (e, n) => $"The roulette revolver slides over to {n(e.Target)}.", "Item"),
            new("cover", e => e.Type == GameEventType.CoverHit && e.Amount > 0, (e, n) => $"The bullet rings off {n(e.Actor)}'s Iron Cover ({e.Amount} more and it's scrap).", "Duck"),
            new("bible", e => e.Type == GameEventType.BibleSaved, (e, n) => $"The bullet stops in {n(e.Actor)}'s Pocket Bible! {n(e.Actor)} lives – the Bible is shot through.", "Heal"),
            new("accused", e => e.Type == GameEventType.Accused && !e.Flag, (e, n) => $"{n(e.Actor)} calls {n(e.Target)} a cheat… but their sleeves are clean. That'll cost {n(e.Actor)} a life.", "Cheat"),
            new("ghost chill", e => e.Type == GameEventType.MissedInDark && e.Text == "chill", (e, n) => $"A ghost's cold breath on {n(e.Actor)}'s neck – the shot at {n(e.Target)} goes wide.", "Ghost"),
            new("risen", e => e.Type == GameEventType.Revived, (e, n) => $"{n(e.Target)} rises from the floorboards! This one turn (1 life), then Boot Hill for good.", "Risen"),
            new("fallen", e => e.Type == GameEventType.PlayerEliminated && e.Text == null, (e, n) => $"{n(e.Target)} fell! Role: {RoleNames.Name(e.Role.Value)}.", "Down"),
            new("haunt: breath", e => e.Type == GameEventType.GhostActed && e.Amount == (int)GhostAct.ColdBreath, (e, n) => $"{n(e.Actor)}'s ghost breathes down {n(e.Target)}'s neck – {n(e.Target)}'s next shot will shake.", "Ghost"),
            new("haunt: revenge", e => e.Type == GameEventType.GhostActed && e.Amount == (int)GhostAct.Revenge, (e, n) => $"{n(e.Actor)}'s ghost tugs at {n(e.Target)}'s revolver – a chamber spills on the floor.", "Ghost"),
            new("haunt: roles", e => e.Type == GameEventType.GhostActed && e.Amount == (int)GhostAct.SeeRoles, (e, n) => $"{n(e.Actor)}'s ghost looks behind the curtain – no Holy Cross will raise {n(e.Actor)} now.", "Ghost"),
            new("high noon", e => e.Type == GameEventType.HighNoon, (e, n) => $"The bell strikes noon! Only {n(e.Actor)} and {n(e.Target)} are left – HIGH NOON.", null),
            new("draw", e => e.Type == GameEventType.DrawResult, (e, n) => $"Draw: {n(e.Actor)} {EventText.DrawTime(e.Amount)}, {n(e.Target)} {EventText.DrawTime(int.Parse(e.Text))}.", null),
            new("round", e => e.Type == GameEventType.DuelRound, (e, n) => $"{n(e.Actor)} takes the round – {e.Amount}:{e.Text}.", null),
            new("market buy", e => e.Type == GameEventType.MarketBought, (e, n) => $"You slip the peddler {e.Amount} gold – {e.Card.Def.Name} arrives at the start of your turn.", null),
            new("game over", e => e.Type == GameEventType.GameOver, (e, n) => $"GAME OVER: {e.Text}", null),
        };

        [Fact]
        public void BotGameEventsReadAsTheLinesAndCaptionsTheyCallFor()
        {
            // The expected lines are English text, and Loc holds the language for every later
            // lookup.
            Loc.Set(Language.English);
            // Pooling the Game of two bot games run with different arguments gives more event
            // kinds a chance to appear. A row whose event shows in neither game fails.
            var games = new[] { (4, 4), (7, 3) }.Select(t => CoreKit.BotGame(t.Item1, t.Item2).Game).ToList();
            foreach (var row in Rows)
            {
                // Takes the first match in list order and keeps its game, so the view and player
                // names come from the game that emitted the event. When nothing matches,
                // FirstOrDefault yields a default tuple whose event is null.
                var (g, e) = games.SelectMany(x => x.Events.Select(ev => (x, ev))).FirstOrDefault(p => row.Is(p.ev));
                Assert.True(e != null, $"no {row.What} in the bot games");
                // A bystander reads it, unless only the actor is shown the event.
                int viewer = e.ActorOnly ? e.Actor : g.Players.First(p => p.Id != e.Actor && p.Id != e.Target).Id;
                var view = g.GetView(viewer);
                // RedactFor strips what this viewer may not see before describing it, so the line
                // is the one that player actually reads.
                string line = EventText.Describe(e.RedactFor(viewer), view);
                // view.Players is indexed by player id here, so each name is as the viewer's view
                // shows it.
                string expected = row.Line(e, id => view.Players[id].Name);
                Assert.True(line != null && line.StartsWith(expected), $"{row.What}: {e}\n  expected {expected}\n  got      {line}");
                // The caption kind is taken from the unredacted event, unlike the line above.
                Assert.True(row.Caption == KindOf(e), $"{row.What}: caption {KindOf(e)}, expected {row.Caption}");
            }
        }

        /// <summary>The request sentence each kind Core asks for calls for (the asker is always named first).</summary>
        static string AskedFor(PendingRequest r) => r.Kind switch
        {
            RequestKind.Dodge => r.Cause?.Effect switch
            {
                CardEffect.Volley => " cranks the Gatling! Dodge or lose a life.",
                CardEffect.Knife => " throws a Bowie Knife at you! Dodge or lose a life.",
                CardEffect.HiredGun => "'s hired gun takes aim at you! Dodge or lose a life.",
                CardEffect.Blast => "'s Blasting Powder lands next to you! Dodge or lose a life.",
                _ => " is shooting at you! Dodge or lose a life.",
            },
            RequestKind.DiscardShot => "Discard Bullets or lose a life.",
            RequestKind.Duel => r.Count > 0 ? " fired! Your go: fire back" : " calls you out – High Noon!",
            RequestKind.Brawl => " starts a Bar Brawl! Drop a loaded chamber or take a punch (−1 life).",
            RequestKind.Bribe => " gold nuggets – Hush Money. Take it or push it back?",
            RequestKind.StorePick => "Pick one item.",
            RequestKind.Draw => "High Noon: draw on the signal!",
            RequestKind.Discard => r.Cause?.Effect == CardEffect.MarkedCards ? "Marked Cards: throw away" : "Drop",
            _ => "?",
        };

        /// <summary>
        /// An offline free-for-all as the player has it: LocalGameSession runs the bots on its timer (dt 0.1, bot
        /// delay 0.1 s) while Core's SmartBot plays the local seat. Every request reads as its kind, and the bots
        /// hold the High Noon opening one bot asks of another for LocalGameSession.NoonBotWait.
        /// </summary>
        [Fact]
        public void AnOfflineGameAsksInItsOwnWordsAndBotsHoldTheNoonOpening()
        {
            Loc.Set(Language.English);
            // A world an earlier test left mid street-duel would hold the bots (StreetDuel.Holding).
            if (StreetDuel.Holding) UnityEngine.StandIn.EngineLoop.Shutdown();
            // Clears a static counter that an earlier test in the same process may have left set.
            TableTempo.CaptionsWaiting = 0;
            // The first name is the local seat and the other three are bots. BotDelay 0.1 s
            // matches the 0.1 s tick used below.
            var session = new LocalGameSession(new[] { "You", "Ann", "Bo", "Cy" }, 6, config: new GameConfig { FreeForAll = true }) { BotDelay = 0.1f };
            var g = session.Game;
            // Core's SmartBot stands in for the person at the local seat, so the loop needs no
            // input.
            var me = new BotSeat(session.LocalPlayerId, new SmartBot(6));
            // Holds one key per distinct request. Dodge is keyed by the effect that caused it, so
            // each cause's wording is checked separately.
            var asked = new HashSet<string>();
            // Tracks the first bot-to-bot High Noon draw request and counts the ticks during which
            // it stays pending.
            PendingRequest opening = null;
            int openingTicks = 0;
            // The 50000-step cap bounds the loop; a game still running at the cap fails the
            // GameOver assert below.
            for (int step = 0; step < 50000 && g.Phase != Phase.GameOver; step++)
            {
                var r = g.Request;
                // HashSet.Add returns false for a key already seen, so each kind or cause is
                // checked only the first time it is asked.
                if (r != null && asked.Add(r.Kind == RequestKind.Dodge ? $"Dodge/{r.Cause?.Effect}" : r.Kind.ToString()))
                {
                    // The view is taken for the responder, the player being asked.
                    var view = g.GetView(r.Responder);
                    string line = EventText.Request(view);
                    // A hogtied responder (Jail equipment) skips the wording check, but its key
                    // was already added to asked above.
                    if (!Rules.HasEquipment(view.Self, CardEffect.Jail))
                        Assert.True(line.Contains(AskedFor(r)), $"{r.Kind} ({r.Cause?.Name}): {line}");
                }
                // When the local seat must act, SmartBot acts and the loop skips the tick. Time
                // only advances while bots are awaited, so the local seat never adds to
                // openingTicks.
                if (me.NeedsToAct(g)) { me.Act(g); continue; }
                // The test counts only a Draw asked during the noon opening in which the local
                // player is neither source nor responder.
                bool botsOpen = g.Phase == Phase.Responding && r?.Kind == RequestKind.Draw && g.NoonOpening
                    && r.Source != me.PlayerId && r.Responder != me.PlayerId;
                // Because opening == r compares references, only the first such request is
                // counted; a later request object is ignored.
                if (botsOpen && (opening == null || opening == r)) { opening = r; openingTicks++; }
                // Each tick advances 0.1 s, the same step used as the divisor in the final assert.
                session.Tick(0.1f);
            }
            Assert.Equal(Phase.GameOver, g.Phase);
            // asked may hold more keys, but it must include all nine listed kinds and causes.
            Assert.Superset(new HashSet<string> { "Draw", "Duel", "Brawl", "Bribe", "Discard", "Dodge/Shot", "Dodge/Volley", "Dodge/Knife", "Dodge/Blast" }, asked);
            // openingTicks × 0.1 s must reach NoonBotWait, with one tick of slack. For example, a
            // 1 s wait needs at least 1 / 0.1 − 1 = 9 ticks.
            Assert.True(openingTicks >= LocalGameSession.NoonBotWait / 0.1f - 1, $"the bot drew after {openingTicks} ticks");
        }

        [Fact]
        public void AFreeForAllFallCountsWhoIsLeftInsteadOfARole()
        {
            // The discard pattern drops the first member of the tuple, leaving only the game.
            var (_, g) = CoreKit.BotGame(5, 1, new GameConfig { FreeForAll = true });
            var view = g.GetView(0);
            // Picks the first fall with no Text whose target is not player 0, the viewer.
            var fall = g.Events.First(e => e.Type == GameEventType.PlayerEliminated && e.Target != 0 && e.Text == null);
            // AliveCount runs on the view taken after the game has ended, and Describe receives
            // that same view, so both sides count the same final state.
            Assert.Equal($"{view.Players[fall.Target].Name} fell! {Rules.AliveCount(view.Players)} left standing.", EventText.Describe(fall, view));
        }

        /// <summary>Through the running game: a quip said while hogtied (gagged) earns GAGGED_QUIP.</summary>
        [Fact]
        public void AQuipSaidWhileHogtiedEarnsTheGaggedAchievement()
        {
            // Runs the full scene in-process, as a player would see it.
            var run = Running.Start();
            var controller = run.Scene.Controller;
            Hud.HudKit.Set(controller, "seed", 1);   // a deal where the hogtie still holds when the quip is said
            controller.BotDelay = 0.05f;
            run.Scene.AutoPilot.Active = true;   // picks the character, then hands the table back
            controller.StartOffline();
            // Waits for Playing; then the autopilot is switched off so the local seat stays idle
            // while the test acts.
            run.Until(() => controller.Session?.View?.Phase == Phase.Playing, 600, 0.1f);
            run.Scene.AutoPilot.Active = false;
            var session = (LocalGameSession)controller.Session;
            // Equips Jail on the local player directly through the game, making the local seat
            // hogtied.
            session.Game.Seam("TestEquip", session.LocalPlayerId, CardCatalog.Jail);
            var t = UnityEngine.InputSystem.Keyboard.current.tKey;
            // Holds T for one frame, presses 1 while it is held, then releases it, so the key
            // chord reaches the scene across frames.
            t.StandInPress();
            run.Frames(1, 0.1f);
            run.Key("1");
            t.StandInRelease();
            run.Frames(1, 0.1f);
            // The achievement is read from the current profile that the scene writes to.
            Assert.True(PlayerProfile.Current.HasAchievement("GAGGED_QUIP"));
            run.Stop();
        }
    }
}
