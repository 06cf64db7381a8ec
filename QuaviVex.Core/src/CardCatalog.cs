/*
 * Defines every card of the town deck as a static CardDef and derives black-market prices from how
 * many copies of a card the deck holds. Each definition passes an id, display name, color, effect,
 * copy count and rules text, and weapons also pass a range. Default gathers each declared card
 * exactly once into the list of the full deck. Its order differs slightly from the declaration
 * order: the Bowie Knife comes after the five weapons. IsRapidFire singles out the Derringer by
 * id.
 */
using System.Collections.Generic;

namespace QuaviVex.Core
{
    /// <summary>The town deck's cards. At the black market the rarer a card, the dearer it is.</summary>
    public static class CardCatalog
    {
        /// <summary>
        /// Price falls as copies rise. Six or more copies cost 2, three to five cost 3, and two or
        /// fewer cost 4. For example, Bullets with 20 copies costs 2, Bowie Knife with 3 costs 3,
        /// and Russian Roulette with 1 costs 4. Changing a card's copy count therefore also moves
        /// its market price.
        /// </summary>
        public static int MarketPrice(CardDef def) => def.CopiesInDeck >= 6 ? 2 : def.CopiesInDeck >= 3 ? 3 : 4;

        /// <summary>
        /// Compares ids, not references, so any CardDef whose id equals the Derringer's counts as
        /// rapid fire. A null card yields false.
        /// </summary>
        public static bool IsRapidFire(CardDef def) => def != null && def.Id == Pocket.Id;

        /// <summary>
        /// No range argument is passed here, so Range stays 0, which marks a non-weapon. Only the
        /// five weapon cards below pass a range. With 20 copies this is the most common card and
        /// sits in the cheapest market band.
        /// </summary>
        public static readonly CardDef Shot = new CardDef("shot", "Bullets", CardColor.Brown, CardEffect.Shot, 20, "Load 2 chambers of your revolver (6 at most).");
        public static readonly CardDef Dodge = new CardDef("dodge", "Dodge", CardColor.Brown, CardEffect.Dodge, 14, "Response only: cancels one gunshot hit.");
        /// <summary>
        /// Seven copies put Whiskey in the cheapest market band (price 2).
        /// </summary>
        public static readonly CardDef Beer = new CardDef("beer", "Whiskey", CardColor.Brown, CardEffect.Beer, 7, "+1 life for you – or hand it to someone. Whoever drinks is tipsy until their next turn ends: every shot costs 1 more chamber – and keeps the smashed bottle: a Bar Brawl. Useless when only 2 are left.");
        public static readonly CardDef Saloon = new CardDef("saloon", "Round on the House", CardColor.Brown, CardEffect.Saloon, 2, "Everyone alive gains 1 life.");
        public static readonly CardDef Stagecoach = new CardDef("stagecoach", "Supply Crate", CardColor.Brown, CardEffect.Stagecoach, 4, "Draw 2 items.");
        public static readonly CardDef Express = new CardDef("express", "Gold Strike", CardColor.Brown, CardEffect.Express, 2, "Draw 3 items.");
        public static readonly CardDef Volley = new CardDef("volley", "Gatling Gun", CardColor.Brown, CardEffect.Volley, 2, "Spend 3 chambers: crank the Gatling at everyone else. Each dodges or loses 1 life.");
        public static readonly CardDef Stampede = new CardDef("stampede", "Bar Brawl", CardColor.Brown, CardEffect.Stampede, 3, "Everyone else chooses: drop 1 loaded chamber or take a punch (−1 life). No chamber, no choice.");
        public static readonly CardDef Duel = new CardDef("duel", "High Noon", CardColor.Brown, CardEffect.Duel, 3, "Call anyone out. Shot for shot, whoever's go it is fires 1 chamber or backs down (−1 life). Whoever runs dry on their go loses 1 life.");
        public static readonly CardDef Pickpocket = new CardDef("pickpocket", "Lasso", CardColor.Brown, CardEffect.Pickpocket, 4, "Pull a laid-out item (cover, weapon…) from any player to yourself.");
        /// <summary>
        /// A single copy puts it in the dearest market band (price 4). Being blue, StaysInPlay is
        /// true, so it remains on the table instead of going to the discard pile.
        /// </summary>
        public static readonly CardDef Dynamite = new CardDef("dynamite", "Russian Roulette", CardColor.Blue, CardEffect.Dynamite, 1, "At turn start pull the trigger, no re-spin: each empty click makes the next deadlier. A live round = −2 life, otherwise it moves on.");
        /// <summary>
        /// Three copies give a market price of 3.
        /// </summary>
        public static readonly CardDef Jail = new CardDef("jail", "Hogtied", CardColor.Blue, CardEffect.Jail, 3, "On another player (not the Marshal). At turn start they spin: 2 chambers in 6 wriggle free, otherwise the turn is lost. Anyone may shoot the ropes off for 1 chamber or cut them with a Bowie Knife.");
        public static readonly CardDef Barrel = new CardDef("barrel", "Iron Cover", CardColor.Blue, CardEffect.Barrel, 3, "Cover: takes the next 2 gunshot hits aimed at you, then it's scrap.");
        public static readonly CardDef Lucky = new CardDef("lucky", "Lucky Coin", CardColor.Blue, CardEffect.Lucky, 2, "Once: when a cylinder spin goes against you, spin again. Then the coin is spent.");
        public static readonly CardDef Wanted = new CardDef("wanted", "Wanted Poster", CardColor.Blue, CardEffect.Wanted, 2, "Pin it on another player. Whoever takes them down draws 3 items and loads 2 chambers.");
        public static readonly CardDef Knife = new CardDef("knife", "Bowie Knife", CardColor.Brown, CardEffect.Knife, 3, "Throw it at anyone: they Dodge or lose 1 life – no chamber spent. Or cut a hogtied player loose. Hogtied with it in hand, you cut yourself free.");
        /// <summary>
        /// Weapons use CardColor.Weapon, which is not Brown, so StaysInPlay is true and they remain
        /// laid out. The trailing argument is the range: the five weapons run from 1 here up to 5
        /// on the Buffalo Gun. IsRapidFire keys on this card's id.
        /// </summary>
        public static readonly CardDef Pocket = new CardDef("pocket", "Derringer", CardColor.Weapon, CardEffect.Weapon, 2, "Lay it out: you may fire twice per turn.", 1);
        public static readonly CardDef Cavalry = new CardDef("cavalry", "Navy Colt", CardColor.Weapon, CardEffect.Weapon, 3, "Lay it out. Quick draw: at High Noon you clear leather 0.15 s faster.", 2);
        public static readonly CardDef LongRifle = new CardDef("long_rifle", "Winchester", CardColor.Weapon, CardEffect.Weapon, 2, "Lay it out. Lever action: every Bullets loads 1 more chamber.", 3);
        /// <summary>
        /// Range 4 with a single copy, so it costs 4 at the market.
        /// </summary>
        public static readonly CardDef HuntingRifle = new CardDef("hunting_rifle", "Sharps Rifle", CardColor.Weapon, CardEffect.Weapon, 1, "Lay it out. Heavy round: your shots go straight through an Iron Cover.", 4);
        /// <summary>
        /// Highest range in the deck (5). One copy gives a market price of 4.
        /// </summary>
        public static readonly CardDef BuffaloGun = new CardDef("buffalo_gun", "Buffalo Gun", CardColor.Weapon, CardEffect.Weapon, 1, "Lay it out. Big bore: nobody can Dodge your shots – but each one costs 2 chambers.", 5);
        // New cards:
        public static readonly CardDef Mirror = new CardDef("mirror", "Pocket Mirror", CardColor.Brown, CardEffect.Mirror, 2, "Glance at one player (not the Marshal): only you see how many chambers they have loaded and whether something is up their sleeve.");
        /// <summary>
        /// Two copies give a market price of 4.
        /// </summary>
        public static readonly CardDef SnakeOil = new CardDef("snake_oil", "Snake Oil", CardColor.Brown, CardEffect.SnakeOil, 2, "A miracle tonic – maybe. Spin: 4 chambers in 6 heal 2 lives, otherwise it costs 1 (never your last).");
        public static readonly CardDef Bible = new CardDef("bible", "Pocket Bible", CardColor.Blue, CardEffect.Bible, 1, "Lay it out. The hit that would take you down stops in its pages instead – then it's shot through.");
        public static readonly CardDef Holdout = new CardDef("holdout", "Holdout Rig", CardColor.Blue, CardEffect.Holdout, 2, "Lay it out. Accused with something up your sleeve? Spin: 3 chambers in 6 they find nothing – and pay for it.");
        /// <summary>
        /// The field name and id differ from the effect: rules code sees this card as
        /// CardEffect.Bribe.
        /// </summary>
        public static readonly CardDef HushMoney = new CardDef("hush_money", "Hush Money", CardColor.Brown, CardEffect.Bribe, 2, "Offer 2 of your gold nuggets to another player (not the Marshal). Take it, and until your next turn they can't shoot, knife, call you out or accuse you. Turn it down, and the gold comes back.");
        public static readonly CardDef Blackout = new CardDef("blackout", "Blackout", CardColor.Brown, CardEffect.Blackout, 1, "Knock the lamp over. Until your next turn every shot spins: 2 chambers in 6 go wide in the dark.");
        public static readonly CardDef GoldPan = new CardDef("gold_pan", "Gold Bar", CardColor.Brown, CardEffect.GoldPan, 2, "Cash in a gold bar: +2 gold nuggets to spend at the peddler's black market.");
        /// <summary>
        /// The id is "holy_cross", not "cross", so any lookup by id has to use that string.
        /// </summary>
        public static readonly CardDef Cross = new CardDef("holy_cross", "Holy Cross", CardColor.Blue, CardEffect.Cross, 2, "Hold it over a fallen player: on their turn they rise with 1 life and 1 chamber for that one turn, then fall for good. Or lay it out: when you fall, you rise the same way. Nobody rises twice; not for the Marshal, not at High Noon.");
        public static readonly CardDef StickyFingers = new CardDef("sticky_fingers", "Sticky Fingers", CardColor.Brown, CardEffect.StickyFingers, 3, "Lift a random item from another player's hand (never what's up their sleeve).");
        public static readonly CardDef Rattlesnake = new CardDef("rattlesnake", "Rattlesnake", CardColor.Blue, CardEffect.Rattlesnake, 2, "Slip it into another player's boot. At their turn start the cylinder spins: 3 chambers in 6 it slithers off, otherwise it bites (−1 life). Either way it's gone.");
        public static readonly CardDef Bandolier = new CardDef("bandolier", "Bandolier", CardColor.Brown, CardEffect.Bandolier, 2, "Load 1 chamber – and fire once more this turn.");
        public static readonly CardDef HiredGun = new CardDef("hired_gun", "Hired Gun", CardColor.Brown, CardEffect.HiredGun, 2, "Pay 2 gold nuggets: a gun for hire shoots at anyone you name. They Dodge or lose 1 life – no chamber of yours spent.");
        /// <summary>
        /// The field name differs from its effect value: rules code sees CardEffect.Blast.
        /// </summary>
        public static readonly CardDef BlastingPowder = new CardDef("blasting_powder", "Blasting Powder", CardColor.Brown, CardEffect.Blast, 2, "Throw a lit charge at a player: they and whoever sits on either side of them Dodge or lose 1 life. You're out of the blast.");
        /// <summary>
        /// The effect value is CardEffect.Coffee. Three copies give a market price of 3.
        /// </summary>
        public static readonly CardDef BlackCoffee = new CardDef("black_coffee", "Black Coffee", CardColor.Brown, CardEffect.Coffee, 3, "Sober up (Whiskey wears off), draw 1 item and load 1 chamber.");
        public static readonly CardDef BearTrap = new CardDef("bear_trap", "Bear Trap", CardColor.Blue, CardEffect.BearTrap, 2, "Lay it out. The next one to lasso you, pick your pocket or throw a knife at you steps in it: it fails and costs them 1 life.");
        /// <summary>
        /// Last card declared, and last in Default as well.
        /// </summary>
        public static readonly CardDef MarkedCards = new CardDef("marked_cards", "Marked Cards", CardColor.Brown, CardEffect.MarkedCards, 2, "Draw 3 items, then throw away any 2 from your hand.");

        /// <summary>
        /// Static readonly fields are initialized in textual order, so this list must stay below
        /// every card field. If it were declared above them, it would capture null entries. A newly
        /// added card only appears in the deck once it is also listed here.
        /// </summary>
        public static readonly IReadOnlyList<CardDef> Default = new[] { Shot, Dodge, Beer, Saloon, Stagecoach, Express, Volley, Stampede, Duel, Pickpocket, Dynamite, Jail, Barrel, Lucky, Wanted, Pocket, Cavalry, LongRifle, HuntingRifle, BuffaloGun, Knife, Mirror, SnakeOil, Bible, Holdout, HushMoney, Blackout, GoldPan, Cross, StickyFingers, Rattlesnake, Bandolier, HiredGun, BlastingPowder, BlackCoffee, BearTrap, MarkedCards };
    }
}
