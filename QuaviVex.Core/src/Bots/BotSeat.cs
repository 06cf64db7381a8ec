using System;
using System.Collections.Generic;

namespace QuaviVex.Core.Bots {

/// <summary>
/// A bot occupying a player slot, and the glue between it and the game.
///
/// Keeping an observation cursor per seat is what lets a bot see events by
/// indexing into a log rather than by being handed each one – the same
/// pattern a network client uses, so this is not a separate code path.
/// </summary>
public sealed class BotSeat {
    public int PlayerId { get; }
    public IBot    Bot      { get; }

    /// <summary>Commands the game refused. Non-zero is a bug report waiting to be made.</summary>
    public int    RejectedCommands { get; private set; }
    public string LastRejection    { get; private set; }

    /// <summary>
    /// Index into game.Events. Entries before it have already been offered to the brain.
    /// </summary>
    int eventCursor;

    /// <param name="playerId">The seat this brain plays.</param>
    public BotSeat(int playerId, IBot bot) {
        PlayerId = playerId;
        Bot      = bot;
    }

    /// <summary>
    /// Lets each dead seat whose brain can haunt make one move while play goes
    /// on. Returns how many of those moves the game accepted.
    /// </summary>
    public static int Haunt(Game game, IEnumerable<BotSeat> seats) {
        if (game.Phase != Phase.Playing)
            return 0;

        int applied = 0;
        foreach (var seat in seats) {
            // Checked again on each pass because an accepted haunt can end play partway through
            // the loop.
            if (game.Phase != Phase.Playing)
                break;
            if (game.Players[seat.PlayerId].IsAlive || !(seat.Bot is IGhostBot ghost))
                continue;

            // Catch up before asking, so the brain decides on every event up to now.
            seat.CatchUp(game);
            var command = ghost.Haunt(game.GetView(seat.PlayerId));
            if (command.Type == BotCommandType.None)
                continue;
            if (seat.TryApply(game, command))
                applied++;
        }
        return applied;
    }

    /// <summary>True when a turn has started at or after <paramref name="cursor"/> in the event log.</summary>
    public static bool TurnSince(Game game, int cursor) => EventSince(game, cursor, GameEventType.TurnStarted);

    /// <summary>
    /// Lets each living seat whose brain shops, other than the one whose turn
    /// it is, make one purchase. Returns how many the game accepted.
    /// </summary>
    public static int Shop(Game game, IEnumerable<BotSeat> seats) {
        if (!game.Config.BlackMarket || game.Phase != Phase.Playing)
            return 0;

        int applied = 0;
        foreach (var seat in seats) {
            // Skips the player whose turn it is, dead seats and brains that do not shop.
            if (game.CurrentPlayer == seat.PlayerId || !game.Players[seat.PlayerId].IsAlive || !(seat.Bot is IShoppingBot shopper))
                continue;

            seat.CatchUp(game);
            var command = shopper.Shop(game.GetView(seat.PlayerId));
            if (command.Type == BotCommandType.None)
                continue;
            if (seat.TryApply(game, command))
                applied++;
        }
        return applied;
    }

    /// <summary>True when a card has been sleeved at or after <paramref name="cursor"/> in the event log.</summary>
    public static bool FiddleSince(Game game, int cursor) => EventSince(game, cursor, GameEventType.Sleeved);

    /// <summary>
    /// Offers the seats a chance to interject, starting from one that rotates
    /// with the turn, and stops at the first that does.
    /// </summary>
    public static bool React(Game game, IReadOnlyList<BotSeat> seats) {
        if (game.Phase != Phase.Playing || seats.Count == 0)
            return false;

        // Indexes the seat list, not player ids. Example: 3 seats on turn 4 start at seat 1 and go
        // 1, 2, 0.
        int start = game.Turn % seats.Count;
        for (int i = 0; i < seats.Count; i++) {
            // Stops at the first accepted interjection, so at most one seat acts per call.
            if (seats[(start + i) % seats.Count].Interject(game))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Lets a living seat whose brain interjects act out of turn. True when the
    /// game accepted what it did.
    /// </summary>
    public bool Interject(Game game) {
        if (game.Phase != Phase.Playing || game.CurrentPlayer == PlayerId || !game.Players[PlayerId].IsAlive)
            return false;
        if (!(Bot is IInterjectingBot interjecting))
            return false;

        CatchUp(game);
        var command = interjecting.Interject(game.GetView(PlayerId));
        if (command.Type == BotCommandType.None)
            return false;

        return TryApply(game, command);
    }

    /// <summary>True when this seat has something it should answer.</summary>
    public bool NeedsToAct(Game game) {
        // During selection every seat without a character must answer, not only the acting player.
        if (game.Phase == Phase.CharacterSelection)
            return game.Players[PlayerId].Character == null;

        return game.ActingPlayer == PlayerId;
    }

    /// <summary>
    /// Lets the brain at the game until it declines. The brain being wrong is
    /// survivable – the safe fallback takes over – but the count is exposed so
    /// a test can treat it as the failure it usually is.
    /// </summary>
    public bool Act(Game game) {
        foreach (var e in game.GetEventsFor(PlayerId, eventCursor))
            Bot.Observe(e);
        // Jumps to the end of the whole log, not just past the events this player was shown.
        // Hidden events are skipped for good and never offered later.
        eventCursor = game.Events.Count;

        var command = Bot.Decide(game.GetView(PlayerId));
        // A brain that declines gets no fallback. Returning false is how it stops.
        if (command.Type == BotCommandType.None)
            return false;

        var result = command.ApplyTo(game, PlayerId);
        if (result.Success)
            return true;

        // Only the brain's refused command is counted. The fallback's own outcome is only
        // returned.
        RejectedCommands++;
        LastRejection = $"{command} -> {result.Error}";

        // A brain that asked for something and was refused must not wedge the
        // table, so fall back to the plainest legal answer this seat has.
        return Fallback(game).Success;
    }

    void CatchUp(Game game) {
        foreach (var e in game.GetEventsFor(PlayerId, eventCursor))
            Bot.Observe(e);
        eventCursor = game.Events.Count;
    }

    /// <summary>
    /// Records a refusal the same way Act does, but with no fallback. These moves are out of turn,
    /// so a refusal leaves nothing stuck.
    /// </summary>
    bool TryApply(Game game, BotCommand command) {
        var result = command.ApplyTo(game, PlayerId);
        if (!result.Success) {
            RejectedCommands++;
            LastRejection = $"{command} -> {result.Error}";
        }
        return result.Success;
    }

    static bool EventSince(Game game, int cursor, GameEventType type) {
        var events = game.Events;
        // A negative cursor is treated as 0, and the event at the cursor itself counts.
        for (int i = Math.Max(0, cursor); i < events.Count; i++) {
            if (events[i].Type == type)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Each pick takes the first entry, so the offer, store or hand is expected to hold a card
    /// while that choice is pending.
    /// </summary>
    ActionResult Fallback(Game game) {
        var me = game.Players[PlayerId];

        switch (game.Phase) {
            case Phase.CharacterSelection:
                return game.ChooseCharacter(PlayerId, me.Offer[0].Id);
            case Phase.Responding:
                var r = game.Request;
                if (r.Kind == RequestKind.StorePick)
                    return game.Respond(PlayerId, game.Store[0].Uid);
                if (r.Kind == RequestKind.Discard)
                    return game.Respond(PlayerId, me.Hand[0].Uid);
                // Any other request is answered with no card.
                return game.Respond(PlayerId);
            default:
                // Every other phase ends the turn.
                return game.EndTurn(PlayerId);
        }
    }
}
}
