/*
 * Scores cards by how worth keeping they are and picks the lowest- or highest-scoring card from a
 * set. Keep maps each card effect to a fixed score, except weapons, which score by range. Cheapest
 * and Best sort by that score and break ties on the smaller Uid, so the same cards always give the
 * same pick.
 */
namespace QuaviVex.Core.Bots {
/// <summary>
/// The shared notion of what a card is worth keeping, in play and in the
/// shop. One place, not one per bot, so different bots never disagree about
/// the worth of the same card.
/// </summary>
public static class BotValues {
    /// <summary>
    /// Any effect not listed falls through to the default score of 4, a middling value.
    /// </summary>
    public static int Keep(CardDef def) {
        switch (def.Effect) {
            case CardEffect.Dodge: return 9;
            case CardEffect.Beer: return 9;
            case CardEffect.Shot: return 7;
            case CardEffect.Express: return 8;
            case CardEffect.Stagecoach: return 7;
            case CardEffect.Barrel: return 8;
            case CardEffect.Volley: return 7;
            case CardEffect.Stampede: return 6;
            case CardEffect.Duel: return 6;
            case CardEffect.Pickpocket: return 6;
            case CardEffect.Knockout: return 5;
            case CardEffect.Jail: return 5;
            case CardEffect.Knife: return 5;
            case CardEffect.Horse: return 6;
            case CardEffect.Scope: return 5;
            case CardEffect.GeneralStore: return 5;
            case CardEffect.Saloon: return 5;
            // A weapon's score grows with its reach: range 1 scores 4 and range 3 scores 6.
            case CardEffect.Weapon: return 3 + def.Range;
            case CardEffect.Dynamite: return 1;
            case CardEffect.Bible: return 8;
            case CardEffect.SnakeOil: return 6;
            case CardEffect.Bribe: return 6;
            case CardEffect.Blackout: return 5;
            case CardEffect.Holdout: return 4;
            case CardEffect.Mirror: return 4;
            case CardEffect.GoldPan: return 3;
            case CardEffect.Cross: return 7;
            case CardEffect.StickyFingers: return 6;
            case CardEffect.Rattlesnake: return 5;
            case CardEffect.Bandolier: return 7;
            case CardEffect.HiredGun: return 5;
            case CardEffect.Blast: return 6;
            case CardEffect.Coffee: return 6;
            case CardEffect.BearTrap: return 6;
            case CardEffect.MarkedCards: return 6;
            default: return 4;
        }
    }

    /// <summary>
    /// Only the viewer's own hand is ranked. Dynamite, at 1, goes first whenever it is held, and an
    /// empty hand gives the type's default value.
    /// </summary>
    public static CardInstance Cheapest(PlayerView view)
        => System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(view.OwnHand, c => Keep(c.Def)), c => c.Uid));

    /// <summary>
    /// Highest score first, so two Dodge cards, both at 9, resolve to the one with the smaller Uid;
    /// an empty set gives the type's default value.
    /// </summary>
    public static CardInstance Best(System.Collections.Generic.IEnumerable<CardInstance> cards)
        => System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderByDescending(cards, c => Keep(c.Def)), c => c.Uid));
}
}
