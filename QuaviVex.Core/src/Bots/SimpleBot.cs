namespace QuaviVex.Core.Bots {

/// <summary>
/// Dumb on purpose, and useful precisely for that.
/// <para>
/// SimpleBot is the engine proof. If it can finish a game without the game
/// losing a rule, the board works – a cleverer bot failing afterwards points
/// at the bot, not the game.
/// </para>
/// </summary>
public sealed class SimpleBot : IBot {
    /// <summary>
    /// Every random choice this bot makes comes from this one seeded source.
    /// </summary>
    readonly DeterministicRng rng;

    public SimpleBot(int seed) => rng = new DeterministicRng(seed);

    /// <summary>
    /// Ignores events and decides from the view alone.
    /// </summary>
    public void Observe(GameEvent e) { }

    public BotCommand Decide(PlayerView view) {
        int me = view.ViewerId;

        switch (view.Phase) {
            case Phase.CharacterSelection:
                // An empty offer gives None rather than indexing an empty list.
                return view.OwnOffer.Count == 0
                    ? BotCommand.None
                    : BotCommand.Choose(view.OwnOffer[rng.Next(view.OwnOffer.Count)].Id);

            case Phase.Responding:
                // Only the seat being asked answers. Everyone else declines.
                if (view.Responder != me)
                    return BotCommand.None;
                // A draw request gets its own answer; every other request goes
                // to the shared response logic.
                if (view.RequestKind == RequestKind.Draw)
                    return BotCommand.Respond(BotLogic.DrawTime(rng, 0.8f));
                return BotLogic.Respond(view);

            case Phase.Playing:
                if (view.CurrentPlayer != me)
                    return BotCommand.None;
                return Turn(view);

            default:
                return BotCommand.None;
        }
    }

    BotCommand Turn(PlayerView view) {
        int me = view.ViewerId;
        // Only living opponents are candidates. With none left the turn just ends.
        var others = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(view.Players, p => p.IsAlive && p.Id != me));
        if (others.Count == 0)
            return BotCommand.EndTurn;

        // Collect the choices that are actually legal right now, then take one
        // at random. Deciding on facts the engine checks, rather than guessing
        // its rules here, means this cannot request an illegal move.
        var choices = new System.Collections.Generic.List<BotCommand>();

        foreach (var card in view.OwnHand) {
            // A target is drawn for every card, Beer included, so each card uses the same number
            // of draws.
            var who = others[rng.Next(others.Count)];
            var command = BotLogic.TryPlay(view, card, card.Def.Effect == CardEffect.Beer ? -1 : who.Id, false);
            // Null means the card cannot be played at that target right now.
            if (command != null)
                choices.Add(command.Value);
        }

        foreach (var other in others) {
            // One firing option per living opponent the engine allows.
            var command = BotLogic.TryFire(view, other.Id);
            if (command != null)
                choices.Add(command.Value);
        }

        // Ending the turn has to stay possible and stay a real option : a bot
        // that never stops shooting would be a worse bug than one that stalls.
        if (choices.Count == 0 || rng.Next(5) == 0)
            return BotCommand.EndTurn;

        // Every collected option holds one slot, so a card play and a shot weigh the same.
        return choices[rng.Next(choices.Count)];
    }
}
}
