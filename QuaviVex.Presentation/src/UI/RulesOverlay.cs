/*
 * Builds a dimmed "How to play" layer with three switchable panes: a quick guide, an item guide,
 * and a scrolling full-rules text. The rules text takes its numbers from a newly constructed
 * GameConfig and its lists from the character and card catalogs. The constructor fills the scroll
 * view through Section, puts the header tabs and the three panes into one panel, selects the guide
 * pane and attaches the layer to the given root, hidden. ShowTab shows exactly one pane and styles
 * the other two tab buttons as secondary. The Open methods show the layer first and then pick a
 * pane. Whether the overlay is open is read straight from the layer's display style.
 */
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace QuaviVex.Presentation.UI
{
    /// <summary>
    /// TAB / F1 overlay in the saloon style: a beginner map, item guide and the
    /// full rules for everyone who wants to know exactly how it works.
    /// </summary>
    internal sealed class RulesOverlay
    {
        /// <summary>
        /// Selects which pane ShowTab displays: Guide is the QuickGuide root, Items is the
        /// ItemGuide root, and Rules is the scroll view.
        /// </summary>
        public enum Tab { Guide, Items, Rules }

        /// <summary>
        /// Dimmed outer container; IsOpen reads its display style, and Open, Close and Toggle
        /// change only its visibility.
        /// </summary>
        readonly VisualElement layer;
        readonly QuickGuide guide;
        readonly ItemGuide items;
        readonly Button guideTab;
        readonly Button itemsTab;
        readonly Button rulesTab;
        /// <summary>
        /// Holds all the text added by Section and the two catalog loops; it is visible only on the
        /// Rules tab.
        /// </summary>
        readonly ScrollView scroll;

        /// <summary>
        /// Gives the per-life duel bonus, adding the free-for-all value in brackets only when it
        /// differs. For example, 40 and 40 give "40 ms", while 40 and 25 give "40 ms (25 ms in a
        /// free-for-all)".
        /// </summary>
        static string DamageMs(GameConfig c)
        {
            return c.DuelDamageMs == c.DuelDamageMsFreeForAll
                ? c.DuelDamageMs + " ms"
                : c.DuelDamageMs + " ms (" + c.DuelDamageMsFreeForAll + " ms in a free-for-all)";
        }

        public RulesOverlay(VisualElement root)
        {
            // Every number in the rules text comes from this fresh instance, so the text shows
            // whatever the GameConfig constructor produces.
            var c = new GameConfig();
            // The scroll view has to exist before the first Section call, because Section appends
            // straight into it.
            scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("dc-rules-scroll");
            // The Marshal's bonus appears three times: the base value, then Rules.MarshalBonusLife
            // for tables of 6 and 7.
            Section("Roles", $"The {RoleNames.Name(Role.Marshal)} is revealed, gets +{c.MarshalBonusLife} life " +
                $"(+{Rules.MarshalBonusLife(c, 6)} at a table of 6, +{Rules.MarshalBonusLife(c, 7)} at a table of 7) and goes first. With the Rangers, they want to take down every Bandit and the {RoleNames.Name(Role.Drifter)}.",
                $"The {RoleNames.Plural(Role.Bandit)} win when the Marshal falls. The {RoleNames.Name(Role.Drifter)} wins only by being the very last one standing (at a full table of 7 they get +{c.OutlawFullTableLife} life).",
                "You can't see the others' roles – they are revealed on death. Watch who shoots at whom.",
                $"Whoever takes down a Bandit draws {c.BanditBounty} items and loads {c.BountyAmmo} chambers. A Marshal who takes down a Ranger loses every item and bullet.");
            Section("Characters", $"At the start you choose one of {c.CharacterOffer} offered characters (2 with 6 or more players). The character sets your lives and ability.");
            // Adds one line per character in catalog order: name, lives in brackets, then the
            // localized ability text.
            foreach (var ch in CharacterCatalog.Default)
                scroll.Add(UiKit.Text($"•  {ch.Name} ({ch.Life}): {Loc.T(ch.Text)}", "dc-small"));
            Section("Your revolver",
                $"Everyone has a six-chamber revolver: {c.StartAmmo} chambers loaded at the start (the Marshal {c.StartAmmo + c.MarshalBonusAmmo}). Only you know how many of yours are loaded (●●●○○○) – everyone else's revolver is a guess.",
                $"Firing needs no item: press R (or Fire), then click any opponent – a revolver reaches the whole table. Each shot spends a chamber, {c.ShotsPerTurn} shot per turn. Bullets load {c.BulletsLoad} chambers.",
                "The target may Dodge (an item) or takes the hit and loses a life.");
            Section("Your turn", $"You start with {c.StartHand} items – always at least {c.StartDucks} Dodge among them (the Marshal {c.StartDucks + c.MarshalBonusDucks}).",
                $"1. Draw {c.DrawPerTurn} items.  2. Fire, use items, lay them out.  3. At the end you keep at most {c.MaxHand} items.",
                "Laid-out items (cover, weapon, coin…) stay in front of you until someone lassos them. Each kind only once, and one weapon.",
                "Everything is open: everyone sees what you use and at whom.");
            Section("Weapons", "Lay out one weapon and it changes how you shoot: Derringer – two shots a turn · Navy Colt – quicker draw at High Noon · Winchester – Bullets load one more · Sharps Rifle – shots go through an Iron Cover · Buffalo Gun – shots can't be dodged, but cost 2 chambers.",
                "Whiskey makes whoever drinks it tipsy until their next turn ends: every shot costs one more chamber. You can hand it to someone else – then they get the life and the tipsiness. Whoever drinks smashes the empty bottle and keeps it: a Bar Brawl in hand.");
            Section("Cheating", "Any time – on your turn or someone else's, while nobody is answering – you may slip one item up your sleeve (S, then click it). Everyone sees you fiddle, nobody sees what. It stops counting for the hand limit and for the table, and you can still use it any time.",
                "Once per round, any time, you may accuse someone of cheating (A, then click them). Something up their sleeve: they lose it and a life, you draw an item. Clean sleeves: the accusation costs you a life.");
            // The number of wins needed comes from integer division, DuelRounds / 2 + 1. For
            // example, 5 rounds need 3 wins and 3 rounds need 2.
            Section("High Noon", "The moment only two are left, the bell strikes noon – right away, no more turns, no loading up or buying first. Both wait for the signal and click (or press Space) on DRAW! – " +
                $"the quicker hand wins the round, drawing too early loses it. It's the best of {c.DuelRounds}, whatever your lives: win {c.DuelRounds / 2 + 1} rounds and the other one falls. A tie doesn't count.",
                $"How you played counts: every life you took off the others over the game is worth {DamageMs(c)} and every loaded chamber {c.DuelChamberMs} ms – the damage, not who landed the last hit. The one with more draws that much sooner – only the difference counts, at most {c.DuelEdgeCapMs} ms, so a quick hand can still turn it. The Navy Colt and Tom Avery come on top.");
            Section("Luck: the cylinder", $"Hogtied and Russian Roulette are left to the revolver cylinder. Hogtied: 2 chambers in 6 wriggle free. Russian Roulette has one live round and is never re-spun – every empty click makes the next pull deadlier. " +
                $"A Rattlesnake in your boot: {c.SnakeSafeChambers} chambers in 6 it slithers off, otherwise it bites (−1 life) – either way it's gone.",
                $"Anyone may shoot the ropes off a hogtied player on their own turn (C, then click them) for {c.CutLooseCost} chamber – a favour the whole table sees. A Bowie Knife cuts them loose for free, " +
                "and if you're hogtied with one in hand, you cut yourself free at the start of your turn.",
                "If you run out of lives with Whiskey in hand, you down it automatically and survive (not when only 2 players remain).");
            Section("The peddler – black market (M)", $"Gold nuggets, this game only and seen by nobody else: {c.StartNuggets} at the start, +{c.HitNuggets} for every hit you land, +{c.TakedownNuggets} for a takedown, +{c.GoldPanNuggets} for a Gold Bar.",
                "The peddler in the corner lays out 3 wares every round, prices 2–4 gold (the rarer, the dearer). Buy while it's someone else's turn – not while answering, not hogtied – one deal per round. Nobody sees the deal; the item is in your hand at the start of your next turn. The gold is gone when the game ends.",
                $"Hush Money costs {c.HushMoneyGold} of your own gold. The one you offer it to decides: take it (the gold is theirs, and until your next turn they can't shoot, knife, call out or accuse you) or push it back (you get the gold back, the item is spent). The Marshal can't be bought. A Hired Gun costs {c.HiredGunGold} gold of your own.");
            Section("Holy Cross", "Hold it over a fallen player: they stay down until their turn comes, then rise with 1 life and 1 chamber, play that one turn, and at its end lie down again for good. Or lay it out in front of you: when you fall, you rise the same way on your turn (click the cross twice when someone could be raised).",
                "Nobody rises twice, and the Marshal never does. Until they rise they still count – the game isn't over and High Noon waits. Taking down a risen player pays nothing. A cross laid out does nothing at High Noon – the duel in the street is final.");
            Section("Free-for-all (Mode in the menu)", $"No roles: everyone is a {RoleNames.Name(Role.Gunslinger)} and only the last one standing wins (3–7 players). Nobody gets extra life, the first seat is drawn.",
                $"A takedown pays {c.FfaTakedownItems} item and {c.FfaTakedownAmmo} chamber. Whoever has the most takedowns, alone in front, has a price on their head (BOUNTY): every hit on them pays the shooter {c.FfaBountyItems} item.",
                "XP follow your finishing place – 1st pays like a win, the earlier you fall, the less.");
            Section("Team duel (Mode in the menu)", $"Exactly 6 players: three Reds against three Blues. You know only your own colour – who sits with you is a guess, like the Bandits' in the role game. A colour shows when its player falls.",
                $"The last colour at the table wins, however many of it are left. When one Red and one Blue remain, High Noon decides. Taking down one of the other colour pays {c.TeamTakedownItems} items and {c.TeamTakedownAmmo} chamber; taking down your own costs you every item and bullet.");
            Section("Boot Hill (after you fall)", "Up here you can call it, once each and for good. Who falls next? A right call pays 15 XP. " +
                "Who wins the game (a side, or in a free-for-all a player)? Call it early: 15 XP for every player standing beyond two (up to 100). Nothing is staked, a miss costs nothing.",
                "Reach back – each once a game, while the table is in play: Cold Breath (a living player's next shot shakes: 2 chambers in 6 it goes wide; everyone sees the chill), Revenge (whoever took you down loses a loaded chamber), Whisper (a set phrase about another player into one player's ear – only they hear the words).",
                "See the roles: you may look behind the curtain and see everyone's role – but then nobody can raise you any more, not even with a Holy Cross, and if you haven't called the winner yet, that call is gone. Everyone sees you looked.",
                "The fallen talk among themselves (T) – the living never hear it. Every 30 seconds you may haunt the saloon: swing the lamp, rattle a bottle, snuff the candles or rock a chair. Everybody sees it; it changes nothing.");
            // Section called with no lines adds only the heading; the card loop below fills in the
            // entries.
            Section("Items");
            // Lists each card in CardCatalog.Default with its copy count and localized text.
            foreach (var d in CardCatalog.Default)
                scroll.Add(UiKit.Text($"•  {Loc.T(d.Name)} ({d.CopiesInDeck}×): {Loc.T(d.Text)}", "dc-small"));
            Section("Controls", "R = draw the revolver, then click an opponent. Click an item in front of you = use it. Items with a target: click the item, then an opponent (with the Lasso you can click the exact laid-out item).",
                "When you must answer, click a highlighted item or take the hit with the button.",
                "Right mouse button: click cancels, hold and drag = look around the saloon. Space ends your turn, 1–3 picks a character, F1 help.",
                "R fire · S sleeve · A accuse · C cut a hogtied player loose · T quips.");
            // The guide and item panes are created after the rules text, but in the panel they sit
            // above the scroll view.
            guide = new QuickGuide();
            items = new ItemGuide();
            // Each tab button only calls ShowTab; the trailing strings are style classes.
            guideTab = UiKit.Button("Quick guide", () => ShowTab(Tab.Guide), "dc-button--small", "dc-rules-tab");
            itemsTab = UiKit.Button("Items", () => ShowTab(Tab.Items), "dc-button--small", "dc-rules-tab");
            rulesTab = UiKit.Button("Full rules", () => ShowTab(Tab.Rules), "dc-button--small", "dc-rules-tab");
            // Layout: a header row with the heading and three tabs, then the three panes stacked
            // (only one visible at a time), then Close.
            var panel = UiKit.With(UiKit.Box("dc-panel", "dc-panel--solid", "dc-rules"),
                UiKit.With(UiKit.Box("dc-row", "dc-rules-head"),
                    UiKit.Text("How to play", "dc-h2", "dc-rules-heading"),
                    guideTab, itemsTab, rulesTab),
                guide.Root, items.Root, scroll,
                UiKit.Button("Close", Close));
            // Selecting the guide pane here hides the other two panes and styles their tabs before
            // the layer is ever shown.
            ShowTab(Tab.Guide);
            layer = UiKit.Layer("Rules");
            layer.AddToClassList("dc-dim");
            // Position picking lets the dimmed layer itself receive pointer events, not only its
            // children.
            layer.pickingMode = PickingMode.Position;
            layer.Add(panel);
            root.Add(layer);
            // The overlay is always built closed, whichever pane was selected.
            Close();
        }

        /// <summary>
        /// Changes the pane and the tab styling only; it never opens or closes the layer, so it can
        /// be called while hidden.
        /// </summary>
        public void ShowTab(Tab tab)
        {
            UiKit.Show(guide.Root, tab == Tab.Guide);
            UiKit.Show(items.Root, tab == Tab.Items);
            UiKit.Show(scroll, tab == Tab.Rules);
            // The active tab is the one without the secondary class; the other two get it.
            guideTab.EnableInClassList("dc-button--secondary", tab != Tab.Guide);
            itemsTab.EnableInClassList("dc-button--secondary", tab != Tab.Items);
            rulesTab.EnableInClassList("dc-button--secondary", tab != Tab.Rules);
        }

        /// <summary>
        /// Derived from the layer's inline display style, not from a separate flag.
        /// </summary>
        public bool IsOpen { get { return layer.style.display != DisplayStyle.None; } }

        /// <summary>Opens the TAB overlay on one lesson.</summary>
        public void OpenLesson(int lesson)
        {
            // Opens the layer before switching panes; the lesson number goes to QuickGuide
            // unchecked.
            Open();
            ShowTab(Tab.Guide);
            guide.ShowLesson(lesson);
        }

        /// <summary>Opens the TAB overlay straight on the per-item list.</summary>
        public void OpenItems()
        {
            Open();
            ShowTab(Tab.Items);
        }

        public void Open()
        {
            UiKit.Show(layer, true);
        }

        public void Close()
        {
            UiKit.Show(layer, false);
        }

        public void Toggle()
        {
            // Flips visibility based on IsOpen and keeps whichever pane was last selected.
            UiKit.Show(layer, !IsOpen);
        }

        /// <summary>
        /// Appends a heading label, then one text label per line, to the end of the scroll view, so
        /// the order of calls in the constructor is the reading order.
        /// </summary>
        void Section(string title, params string[] lines)
        {
            scroll.Add(UiKit.Text(title, "dc-rules-section"));
            foreach (var l in lines) scroll.Add(UiKit.Text(l, "dc-text"));
        }
    }
}
