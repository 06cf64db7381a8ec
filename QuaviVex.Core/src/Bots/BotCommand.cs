namespace QuaviVex.Core.Bots {

/// <summary>
/// An action a bot wants to take, in data rather than as a callback, so it
/// can be logged, assigned to a seat, and refused without exception.
/// </summary>
public readonly struct BotCommand {
    public BotCommandType Type { get; }
    public int CardUid { get; }
    public int Target { get; }
    public int TargetCard { get; }
    public string CharacterId { get; }

    /// <summary>
    /// -1 in any numeric field means "none". Only the fields a command kind uses are set.
    /// </summary>
    BotCommand(BotCommandType type, int cardUid = -1, int target = -1, int targetCard = -1, string characterId = null) {
        Type = type;
        CardUid = cardUid;
        Target = target;
        TargetCard = targetCard;
        CharacterId = characterId;
    }

    /// <summary>
    /// ApplyTo turns None into a failed result. Seats check for None first so that declining is not
    /// counted as a rejection.
    /// </summary>
    public static BotCommand None => new BotCommand(BotCommandType.None);

    public static BotCommand Choose(string characterId)
        => new BotCommand(BotCommandType.ChooseCharacter, characterId: characterId);

    public static BotCommand Play(int uid, int target = -1, int targetCard = -1)
        => new BotCommand(BotCommandType.PlayCard, cardUid: uid, target: target, targetCard: targetCard);

    /// <param name="uid">The card to answer with, or a negative value to answer with no card.</param>
    public static BotCommand Respond(int uid)
        => new BotCommand(BotCommandType.Respond, cardUid: uid);

    public static BotCommand EndTurn => new BotCommand(BotCommandType.EndTurn);

    /// <summary>
    /// Hands the command to the game as if it came off a wire. Returns the
    /// game's own judgement, which is what makes a bot safe to run: an illegal
    /// command comes back as a failed result instead of corrupting state.
    /// </summary>
    public ActionResult ApplyTo(Game game, int playerId) {
        switch (Type) {
            case BotCommandType.ChooseCharacter:
                return game.ChooseCharacter(playerId, CharacterId);
            case BotCommandType.PlayCard:
                return game.PlayCard(playerId, CardUid, Target, TargetCard);
            case BotCommandType.Respond:
                // Negative uid becomes null, which means "answer with no card". Respond(-1) is the
                // plain decline.
                return game.Respond(playerId, CardUid < 0 ? (int?)null : CardUid);
            case BotCommandType.EndTurn:
                return game.EndTurn(playerId);
            default:
                // Covers None and any kind added later without a case here. Either way it fails
                // instead of reaching the game.
                return ActionResult.Fail("The bot has nothing to do.");
        }
    }

    /// <summary>
    /// This text is what LastRejection records, so keep every field in it.
    /// </summary>
    public override string ToString() => $"{Type} card={CardUid} target={Target} tcard={TargetCard} char={CharacterId}";
}
}
