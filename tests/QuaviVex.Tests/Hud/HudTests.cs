using System.Linq;
using QuaviVex.Core;
using Xunit;
using static QuaviVex.Tests.Hud.HudKit;
using G = QuaviVex.Core.Game;

namespace QuaviVex.Tests.Hud
{
    /// <summary>A game played by hand through the HUD and the table, in the running player.</summary>
    public class HudTests
    {
        /// <summary>Waits for a bot's turn and holds it still (the bots stop acting on their own); the bot gets these cards.</summary>
        static int HoldBotTurn(Running run, params CardDef[] cards)
        {
            run.Wait(() => View(run).Phase == Phase.Playing && Game(run).ActingPlayer != Me(run));
            run.Scene.Controller.BotDelay = 1000f;
            int bot = Game(run).CurrentPlayer;
            Game(run).Seam("TestSetHand", bot, cards);
            return bot;
        }

        static bool Happened(Running run, GameEventType type, int actor, int target = -2, int from = 0) =>
            Game(run).Events.Skip(from).Any(e => e.Type == type && e.Actor == actor && (target == -2 || e.Target == target));

        [Fact]
        public void APersonPicksACharacterPlaysFiresCheatsAndEndsTurns()
        {
            using var errors = new Errors();
            // Keys 1–3 pick from the stance cards.
            var run = Deal(21);
            var offer = View(run).OwnOffer;
            run.Key(offer.Count.ToString());
            Assert.Equal(offer[^1].Id, View(run).Self.Character?.Id);

            // A click on a stance card picks it too.
            run = Deal(28);
            offer = View(run).OwnOffer;
            run.Click($"1  {offer[0].Name}");
            Assert.Equal(offer[0].Id, View(run).Self.Character?.Id);

            MyTurn(run);
            var game = Game(run);
            int me = Me(run);
            int Foe(int i = 0) => InView(run).Where(id => View(run).Players[id].Role != Role.Marshal).ElementAt(i);
            var hand = View(run).OwnHand;
            int Uid(CardEffect effect) => hand.First(c => c.Def.Effect == effect).Uid;

            // A refused move: the game's own words in the toast.
            ClickHand(run, Uid(CardEffect.Dodge));
            Assert.Equal("Dodge only when someone shoots at you.", Toast(run));

            // A card that wants a target: click it, then the seat.
            int mark = game.Events.Count;
            ClickHand(run, Uid(CardEffect.Knife));
            Assert.Equal(Uid(CardEffect.Knife), run.Scene.Input.SelectedUid);
            int foe = Foe();
            ClickSeat(run, foe);
            Assert.True(Happened(run, GameEventType.CardPlayed, me, foe, mark));
            MyTurn(run);

            // R, then a seat: a shot.
            run.Key("r");
            Assert.True(run.Scene.Input.IsFiring);
            foe = Foe();
            ClickSeat(run, foe);
            Assert.True(Happened(run, GameEventType.Fired, me, foe, mark));
            Assert.Equal(1, View(run).Self.ShotsThisTurn);
            MyTurn(run);

            // C with nobody tied up is refused. (Then the others get hogtied, seen at the table with the next event.)
            run.Key("c");
            Assert.Equal("Nobody is tied up.", Toast(run));
            foreach (var p in View(run).Players.Where(p => p.Id != me && p.IsAlive && p.Role != Role.Marshal))
                game.Seam("TestEquip", p.Id, CardCatalog.Jail);

            // S, then a card: up the sleeve.
            run.Key("s");
            Assert.True(run.Scene.Input.IsSleeving);
            ClickHand(run, Uid(CardEffect.Wanted));
            Assert.Contains(Game(run).Events.Skip(mark), e => e.Type == GameEventType.Sleeved && e.Actor == me && e.Card?.Uid == Uid(CardEffect.Wanted));
            Assert.StartsWith("Wanted Poster is up your sleeve", Toast(run));

            // A, then a seat: an accusation.
            run.Key("a");
            Assert.True(run.Scene.Input.IsAccusing);
            foe = Foe();
            ClickSeat(run, foe);
            Assert.True(Happened(run, GameEventType.Accused, me, foe, mark));
            MyTurn(run);

            // C: with someone hogtied, a click on them shoots the ropes off.
            run.Key("c");
            Assert.True(run.Scene.Input.IsCuttingLoose);
            int tied = Foe();
            ClickSeat(run, tied);
            Assert.True(Happened(run, GameEventType.CutLoose, me, tied, mark));
            MyTurn(run);

            // End turn: the button, then Space, then Enter each pass the turn.
            foreach (var press in new System.Action[] { () => run.Click("End turn"), () => run.Key("space"), () => run.Key("enter") })
            {
                mark = game.Events.Count;
                press();
                while (View(run).MustRespond && View(run).RequestKind == RequestKind.Discard) ClickHand(run, View(run).OwnHand[0].Uid);
                Assert.True(Happened(run, GameEventType.TurnEnded, me, from: mark));
                MyTurn(run);
                if (View(run).Phase == Phase.GameOver) break;
            }
        }

        [Fact]
        public void APersonAnswersRequestsWithThePromptAndWithACard()
        {
            using var errors = new Errors();
            var run = Deal(28);
            run.Key("1");
            int me = Me(run);
            var game = Game(run);
            int bot = HoldBotTurn(run, CardCatalog.Knife, CardCatalog.HushMoney, CardCatalog.Stampede, CardCatalog.Duel);
            game.Seam("TestSetAmmo", bot, 6);
            game.Seam("TestSetAmmo", me, 4);
            int Card(CardEffect effect) => game.GetView(bot).OwnHand.First(c => c.Def.Effect == effect).Uid;
            void Asked(ActionResult r) { Assert.True(r.Success, r.Error); run.Run(2); Assert.True(View(run).MustRespond); }
            int life = View(run).Self.Life, ammo = View(run).Self.Ammo, gold = View(run).OwnNuggets;

            // A shot: answered with the Dodge card from the hand.
            Asked(game.PlayCard(bot, G.FireUid, me));
            int dodge = View(run).OwnHand.First(c => c.Def.Effect == CardEffect.Dodge).Uid;
            ClickHand(run, dodge);
            Assert.Contains(game.Events, e => e.Type == GameEventType.Responded && e.Actor == me && e.Card?.Uid == dodge);
            Assert.Equal(life, View(run).Self.Life);

            // A knife: take the hit.
            Asked(game.PlayCard(bot, Card(CardEffect.Knife), me));
            run.Click("Take the hit");
            Assert.Equal(life - 1, View(run).Self.Life);

            // Hush Money: take the gold (Game.AcceptBribe).
            Asked(game.PlayCard(bot, Card(CardEffect.Bribe), me));
            run.Click("Take the gold (+2)");
            Assert.Equal(gold + 2, View(run).OwnNuggets);
            Assert.Equal(bot, View(run).Self.BribedBy);

            // A bar brawl: drop a chamber (Game.DropChamber).
            Assert.True(game.PlayCard(bot, Card(CardEffect.Stampede)).Success);
            while (game.Request.Responder != me) game.Respond(game.Request.Responder, null);
            run.Run(2);
            run.Click("Drop a chamber");
            Assert.Equal(ammo - 1, View(run).Self.Ammo);
            while (game.Phase == Phase.Responding) game.Respond(game.Request.Responder, null);

            // High Noon called: fire back (G.FireBack), then back down.
            Asked(game.PlayCard(bot, Card(CardEffect.Duel), me));
            run.Click("Fire back");
            Assert.Equal(ammo - 2, View(run).Self.Ammo);
            Assert.True(game.Respond(bot, G.FireBack).Success);
            run.Run(2);
            run.Click("Back down (−1 life)");
            Assert.Equal(life - 2, View(run).Self.Life);
            Assert.False(View(run).MustRespond);
        }

        [Fact]
        public void HighNoonIsStagedInTheStreetAndDrawnByReaction()
        {
            using var errors = new Errors();
            var run = Deal(5, mode: "ffa", players: 3);
            run.Key("1");
            MyTurn(run);
            int me = Me(run);
            var game = Game(run);
            game.Seam("TestEliminate", View(run).Players.First(p => p.Id != me).Id);   // two left
            EndTurn(run);
            int mark = game.Events.Count;

            // The street duel walks out, the split-screen intro plays, then the draw.
            bool walked = false, intro = false;
            string Signal() => Text(run, "STEADY…")?.text ?? Text(run, "DRAW!")?.text;
            run.Wait(() =>
            {
                walked |= QuaviVex.Presentation.StreetDuel.GoingOut;
                intro |= run.Root.Children().Any(e => e.name == "duel-intro" && e.resolvedStyle.display == UnityEngine.UIElements.DisplayStyle.Flex);
                return Signal() == "STEADY…";
            }, 600);
            Assert.True(walked && intro);

            // Too early: the answer is Game.DrawJumped.
            run.Key("space");
            run.Wait(() => game.Events.Skip(mark).Any(e => e.Type == GameEventType.DrawResult), 100);
            run.Run(1);
            Assert.Contains(QuaviVex.Player.ScreenInput.Visible(run.Root), e => e is UnityEngine.UIElements.Label l && l.text.Contains("You too early"));
            var first = game.Events.Skip(mark).First(e => e.Type == GameEventType.DrawResult);
            Assert.Equal(G.DrawJumped.ToString(), first.Actor == me ? first.Amount.ToString() : first.Text);

            // The next round: a click on DRAW! sends the reaction time.
            mark = game.Events.Count;
            run.Wait(() => Signal() == "STEADY…" || View(run).Phase == Phase.GameOver, 600);
            if (View(run).Phase == Phase.GameOver) return;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (Signal() != "DRAW!" && clock.Elapsed.TotalSeconds < 6) { System.Threading.Thread.Sleep(50); run.Run(1); }
            UnityEngine.InputSystem.Mouse.current.leftButton.StandInPress();
            run.Run(1);
            UnityEngine.InputSystem.Mouse.current.leftButton.StandInRelease();
            run.Wait(() => game.Events.Skip(mark).Any(e => e.Type == GameEventType.DrawResult), 100);
            var second = game.Events.Skip(mark).First(e => e.Type == GameEventType.DrawResult);
            Assert.InRange(second.Actor == me ? second.Amount : int.Parse(second.Text), 0, G.DrawSlow - 1);
        }

        [Fact]
        public void APersonBuysFromThePeddlerOnAnotherTurnAndIsRefusedOnTheirOwn()
        {
            using var errors = new Errors();
            var run = Deal(28);
            run.Key("1");
            int me = Me(run);
            var game = Game(run);
            // Gold to spend: a bot knifes you (a hit pays it a nugget) and then pays you off.
            int bot = HoldBotTurn(run, CardCatalog.Knife, CardCatalog.HushMoney);
            Assert.True(game.PlayCard(bot, game.GetView(bot).OwnHand[0].Uid, me).Success);
            run.Run(2);
            run.Click("Take the hit");
            Assert.True(game.PlayCard(bot, game.GetView(bot).OwnHand[0].Uid, me).Success);
            run.Run(2);
            run.Click("Take the gold (+2)");
            int gold = View(run).OwnNuggets;

            run.Key("m");
            Assert.True(run.Shows("THE PEDDLER") && run.Shows($"Gold: {gold}"));
            var buy = QuaviVex.Player.ScreenInput.Visible(run.Root).OfType<UnityEngine.UIElements.Button>()
                .First(b => b.text.StartsWith("Buy") && b.enabledInHierarchy);
            int price = int.Parse(buy.text.Split(' ')[2]);
            run.Click(buy.text);
            Assert.Equal(gold - price, View(run).OwnNuggets);
            Assert.Single(View(run).OwnPending);
            Assert.True(run.Shows("One deal per round – come back after your turn."));
            Assert.DoesNotContain(QuaviVex.Player.ScreenInput.Visible(run.Root).OfType<UnityEngine.UIElements.Button>(), b => b.text.StartsWith("Buy") && b.enabledInHierarchy);
            run.Key("m");
            Assert.False(run.Shows("THE PEDDLER"));

            // On the own turn the peddler refuses; the goods have come in.
            run.Scene.Controller.BotDelay = 0.1f;
            MyTurn(run);
            Assert.Empty(View(run).OwnPending);
            run.Click($"Peddler (M) · {View(run).OwnNuggets} gold");
            Assert.True(run.Shows("The peddler deals only while it's someone else's turn."));
        }

        static string[] Bubbles(Running run) => QuaviVex.Player.ScreenInput.Visible(run.Root).OfType<UnityEngine.UIElements.Label>()
            .Where(l => l.ClassListContains("dc-bubble")).Select(l => l.text).ToArray();

        /// <summary>Runs frames in real time too (quips are said after a real-time pause) until <paramref name="done"/>.</summary>
        static void RealWait(Running run, System.Func<bool> done, double seconds = 3)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds) { System.Threading.Thread.Sleep(40); run.Run(1); }
            Assert.True(done(), "not reached in real time");
        }

        [Fact]
        public void QuipsComeFromTheWheelAndTheBotsAsBubbles()
        {
            using var errors = new Errors();
            var run = Deal(28);
            run.Key("1");
            MyTurn(run);
            // Bots' quips land after a pause in real time: let those already on their way be said first.
            System.Threading.Thread.Sleep(1200);
            run.Run(1);
            var phrases = QuaviVex.Presentation.EmoteDirector.Phrases;

            // The Quips button opens the wheel; a click on a line says it.
            run.Click("Quips (T)");
            run.Click("1  " + phrases[0]);
            Assert.Contains(phrases[0], Bubbles(run));
            Assert.True(ShowsPrefix(run, "<color=#FFF7E6><b>You</b></color>: <i>„" + phrases[0]));

            // Hold T and press a digit.
            run.Run(16);                                          // the speaker's own pause between quips
            var t = UnityEngine.InputSystem.Keyboard.current.tKey;
            t.StandInPress();
            run.Run(1);
            Assert.True(run.Shows("4  " + phrases[3]));
            run.Key("4");
            t.StandInRelease();
            run.Run(1);
            Assert.Contains(phrases[3], Bubbles(run));
            Assert.False(run.Shows("4  " + phrases[3]));

            // Sitting on the turn: a bot tells you to hurry up.
            run.Run(310);
            RealWait(run, () => Bubbles(run).Contains(phrases[QuaviVex.Presentation.EmoteDirector.Hurry]));
        }

        [Fact]
        public void FromBootHillAGhostCallsTheFallAndTheSideUsesPowersAndHaunts()
        {
            using var errors = new Errors();
            var run = Deal(28);
            run.Key("1");
            int me = Me(run);
            var game = Game(run);
            run.Scene.Controller.BotDelay = 1000f;                   // the table holds still while the ghost calls
            game.Seam("TestEliminate", me);
            run.Run(3);
            Assert.True(run.Shows("BOOT HILL"));
            var v = View(run);
            var living = v.Players.Where(p => p.IsAlive && p.Role != Role.Marshal).Select(p => p.Id).ToArray();
            string Name(int id) => QuaviVex.Presentation.EventText.Name(id, View(run));

            run.Click(Name(living[0]));                              // who falls next
            Assert.True(run.Shows($"Locked in: {Name(living[0])} · +15 XP if right"));
            run.Click("Bandits");                                     // who wins
            Assert.True(ShowsPrefix(run, "Locked in: Bandits"));

            // A ghost power: Cold Breath on someone; the table's log tells it.
            int mark = game.Events.Count;
            run.Click("Cold Breath");
            run.Click(Name(living[1]));
            Assert.Contains(game.Events.Skip(mark), e => e.Type == GameEventType.GhostActed && e.Actor == me && e.Target == living[1]);
            Assert.True(View(run).Players[living[1]].Chilled);
            Assert.Contains(QuaviVex.Player.ScreenInput.Visible(run.Root), e => e is UnityEngine.UIElements.Label l && l.text.Contains("Your ghost breathes down"));

            // A haunting sets off the Poltergeist in the saloon.
            var polt = UnityEngine.Object.FindAnyObjectByType<QuaviVex.Presentation.Poltergeist>();
            var source = (UnityEngine.AudioSource)Get(polt, "source");
            run.Click(QuaviVex.Presentation.EmoteDirector.Hauntings[0]);
            Assert.InRange(source.pitch, 0.7f, 0.9f);                 // the lamp's creak
            Assert.True(ShowsPrefix(run, "The spirits rest…"));

            // The called one falls: the log says so with the XP, and the match's XP lists it at the end.
            game.Seam("TestEliminate", living[0]);
            run.Run(3);
            Assert.Contains(QuaviVex.Player.ScreenInput.Visible(run.Root), e => e is UnityEngine.UIElements.Label l && l.text.Contains($"You called it: {Name(living[0])} fell.") && l.text.Contains("+15 XP"));
            run.Scene.Controller.BotDelay = 0.1f;
            run.Wait(() => View(run).Phase == Phase.GameOver, 5000);
            run.Run(3);
            Assert.True(ShowsPrefix(run, "Boot Hill: called the next to fall (1)"));

            // From the result panel, Main menu (after the confirm) leaves the table.
            run.Click("Main menu");
            run.Click("Yes, leave");
            Assert.Equal(QuaviVex.Presentation.GameController.Mode.Menu, run.Scene.Controller.CurrentMode);
            Assert.True(run.Shows("Single player"));
        }

        [Fact]
        public void TipsTheLogTheGuessAndThePauseMenuWorkByHand()
        {
            using var errors = new Errors();
            // A first game shows beginner tips; "Got it" moves on, "Turn off tips" ends them.
            var run = Deal(28, tips: true);
            Assert.True(run.Shows("Beginner tip") && ShowsPrefix(run, "Choose your character."));
            run.Click("Got it");
            Assert.False(run.Shows("Beginner tip"));
            run.Key("1");
            run.Wait(() => run.Shows("Beginner tip"), 200);
            run.Click("Turn off tips");
            Assert.False(run.Shows("Beginner tip"));
            Assert.Equal(0, UnityEngine.PlayerPrefs.GetInt("dc.tips", 1));

            // The event log hides and shows again.
            var log = All(run.Root).OfType<UnityEngine.UIElements.ScrollView>().First(e => e.ClassListContains("dc-log-scroll"));
            run.Click("Hide");
            Assert.True(run.Shows("Show") && log.resolvedStyle.display == UnityEngine.UIElements.DisplayStyle.None);
            run.Click("Show");
            Assert.True(run.Shows("Hide") && log.resolvedStyle.display == UnityEngine.UIElements.DisplayStyle.Flex);

            // F with the pointer over a player cycles the private guess.
            int other = InView(run).First(id => View(run).Players[id].Role == null);
            string name = View(run).Players[other].Name;
            var seat = run.Scene.Table.Layout.Seat(run.Scene.Table.SeatOf(other));
            ClickWhere(run, p => Under(run, p).Player == other, OnScreen(seat.position + UnityEngine.Vector3.up), click: false);
            run.Key("f");
            Assert.Equal($"{name}: you suspect Bandit  (F again = next option)", Toast(run));
            run.Key("f");
            Assert.StartsWith($"{name}: you suspect Ranger", Toast(run));

            // Esc pauses the table; Resume lets it go on.
            run.Key("escape");
            Assert.True(run.Shows("Paused"));
            Assert.Equal(0f, UnityEngine.Time.timeScale);
            int turn = View(run).Turn;
            run.Run(30);
            Assert.Equal(turn, View(run).Turn);
            run.Click("Resume");
            Assert.False(run.Shows("Paused"));
            Assert.Equal(1f, UnityEngine.Time.timeScale);

            // From the pause menu: settings, the rules and the report window open and close.
            run.Key("escape");
            run.Click("Settings");
            Assert.True(run.Shows("Card scenes at the table and in the street"));
            run.Click("Done");
            run.Click("How to play (F1)");
            Assert.True(run.Shows("Full rules"));
            run.Click("Close");
            run.Click("Report a bug / suggest");
            Assert.True(run.Shows("Send  ➤"));
            run.Key("escape");
            Assert.False(run.Shows("Send  ➤"));
            Assert.True(run.Shows("Paused"));

            // Leave asks first: Stay keeps the game, Yes goes to the main menu.
            run.Click("Leave game");
            Assert.True(run.Shows("Leave this game for the main menu?"));
            run.Click("Stay");
            Assert.NotNull(View(run));
            run.Click("Leave game");
            run.Click("Yes, leave");
            Assert.Equal(QuaviVex.Presentation.GameController.Mode.Menu, run.Scene.Controller.CurrentMode);
            Assert.True(run.Shows("Single player"));
            Assert.Equal(1f, UnityEngine.Time.timeScale);
        }

        [Fact]
        public void CardScenesPlayTabSkipsThemAndTheSettingsSwitchTurnsThemOff()
        {
            using var errors = new Errors();
            var run = Deal(28, scenes: true);
            run.Key("1");
            MyTurn(run);
            var actions = UnityEngine.Object.FindAnyObjectByType<QuaviVex.Presentation.ActionDirector>();
            int foe = InView(run)[0];
            // A shot plays as a scene (with the target's answer) and it ends by itself.
            run.Key("r");
            ClickSeat(run, foe);
            Assert.True(actions.IsBusy && run.Shows("Tab = skip the scene"));
            run.Wait(() => !actions.IsBusy, 60);
            run.Run(1);
            Assert.False(run.Shows("Tab = skip the scene"));

            // Next turn: Tab skips the scene at once.
            EndTurn(run);
            MyTurn(run);
            run.Key("r");
            ClickSeat(run, InView(run)[0]);
            run.Wait(() => Game(run).Phase == Phase.Playing, 20);     // the target has answered
            Assert.True(actions.IsBusy);
            run.Key("tab");
            Assert.False(actions.IsBusy || run.Shows("Tab = skip the scene"));
            EndTurn(run);

            // Settings (from the pause menu): card scenes off.
            MyTurn(run);
            run.Key("escape");
            run.Click("Settings");
            var label = Text(run, "Card scenes at the table");
            var row = label.parent.Children().SkipWhile(e => e != label).ElementAt(1);
            row.Children().OfType<UnityEngine.UIElements.Button>().First(b => b.text == "Off").StandInClick();
            run.Click("Done");
            run.Click("Resume");
            Assert.False(QuaviVex.Presentation.ActionDirector.ScenesEnabled);
            run.Key("r");
            ClickSeat(run, InView(run)[0]);
            Assert.Contains(Game(run).Events, e => e.Type == GameEventType.Fired && e.Actor == Me(run) && e.Target == InView(run)[0]);
            Assert.False(actions.IsBusy);
        }

        /// <summary>Plays the local seat by hand to the end: fires when it can, ends the turn, answers every ask
        /// through the prompt (or by clicking a card to drop), draws too early at High Noon.</summary>
        internal static void PlayToTheEnd(Running run)
        {
            string[] takeIt = { "Take the hit", "Take the punch", "Back down (−1 life)", "Turn it down" };
            int firedTurn = -1;
            run.Wait(() =>
            {
                var v = View(run);
                if (v.Phase == Phase.GameOver) return true;
                if (v.MustRespond && v.RequestKind == RequestKind.Discard) ClickHand(run, v.OwnHand[0].Uid);
                else if (v.MustRespond && v.RequestKind == RequestKind.Draw) { if (run.Shows("STEADY…")) run.Key("space"); }
                else if (v.MustRespond && takeIt.FirstOrDefault(run.Shows) is string answer) run.Click(answer);
                else if (v.Phase == Phase.Playing && v.IsMyTurn && !v.MustRespond && !run.Scene.Ui.IsDrawing)
                {
                    if (firedTurn != v.Turn && Rules.CanFire(v.Self, v.Self.ShotsThisTurn, v.Config) && InView(run).Where(id => Rules.CanFireAt(v.Players, v.ViewerId, id, v.Self.ShotsThisTurn, v.Config)).DefaultIfEmpty(-1).First() is int target and >= 0)
                    {
                        firedTurn = v.Turn;
                        run.Key("r");
                        ClickSeat(run, target);
                    }
                    else EndTurn(run);
                }
                return false;
            }, 6000);
        }

        [Fact]
        public void AHandPlayedGameEndsOnTheResultPanelAndIsBookedToTheProfile()
        {
            using var errors = new Errors();
            var run = Deal(6, players: 4);                            // four turns by hand, three shots, then out
            run.Key("1");
            PlayToTheEnd(run);
            run.Run(3);
            var v = View(run);
            var profile = QuaviVex.Presentation.PlayerProfile.Current;

            // The result panel: who won, the XP breakdown, statistics and the story.
            bool won = v.Result.WinnerIds.Contains(v.ViewerId);
            Assert.True(run.Shows(won ? "You won!" : "You lost"));
            Assert.True(run.Shows($"Winners: {RoleNames.Plural(v.Result.WinningRole)}"));
            var total = All(run.Root).OfType<UnityEngine.UIElements.Label>().First(l => l.ClassListContains("dc-matchxp-total"));
            Assert.True(QuaviVex.Player.ScreenInput.Visible(run.Root).Contains(total));
            Assert.Matches(@"^\+\d+ XP$", total.text);
            Assert.InRange(long.Parse(total.text[1..^3]), 1, profile.Xp);
            run.Run(25);                                              // the bar fills up to the rank and level reached
            Assert.True(ShowsPrefix(run, $"{profile.Tier.Name} · Level {profile.Level} · "));
            run.Click("Statistics");
            Assert.True(ShowsPrefix(run, "Turns ") && run.Shows("The story"));
            run.Click("The story");
            Assert.True(run.Shows("Statistics"));

            // Booked: a game, XP and level, the character and role tallies, an achievement with its toast.
            Assert.Equal(1, profile.Games);
            Assert.True(profile.Xp > 0 && profile.Level >= 1);
            Assert.Contains(profile.CharacterStats, t => t.id == v.Self.Character.Id && t.games == 1);
            Assert.True(profile.AchievementCount > 0);
            var toast = All(run.Root).OfType<UnityEngine.UIElements.Label>().First(l => l.ClassListContains("dc-toast-name"));
            Assert.False(string.IsNullOrEmpty(toast.text));
            long xp = profile.Xp;
            int achievements = profile.AchievementCount;

            // Main menu asks first; Stay keeps the panel. Rematch deals anew.
            run.Click("Main menu");
            Assert.True(run.Shows("Back to the main menu?"));
            run.Click("Stay");
            run.Click("Rematch");
            run.Run(2);
            Assert.Equal(2, run.Scene.Controller.GameNumber);
            Assert.Equal(Phase.CharacterSelection, View(run).Phase);
            Assert.False(run.Shows("Rematch"));

            // Saved: the next start reads the same profile.
            run.Stop();
            Assert.True(System.IO.File.Exists(System.IO.Path.Combine(run.DataFolder, "profile.dat")));
            var again = Running.Start(run.DataFolder);
            var loaded = QuaviVex.Presentation.PlayerProfile.Current;
            Assert.Equal((1, xp, achievements), (loaded.Games, loaded.Xp, loaded.AchievementCount));
            Assert.True(again.Shows($"Games 1 · Wins {loaded.Wins} · Takedowns {loaded.Takedowns}"));
        }
    }
}
