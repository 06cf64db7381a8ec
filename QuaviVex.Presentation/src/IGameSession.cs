using System.Collections.Generic;
using QuaviVex.Core;
using QuaviVex.Core.Net;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// What the UI and input layer need from a running game, player-local.
    /// </summary>
    public interface IGameSession
    {
        int LocalPlayerId { get; }
        PlayerView View { get; }
        string LastError { get; }
        int ErrorSerial { get; }

        ActionResult ChooseCharacter(string characterId);
        /// <summary>
        /// -1 means no target player or target card.
        /// </summary>
        ActionResult PlayCard(int cardUid, int targetId = -1, int targetCardUid = -1);
        /// <summary>
        /// The card id is nullable, so a response can be given with no card.
        /// </summary>
        ActionResult Respond(int? cardUid);
        ActionResult EndTurn();
        List<GameEvent> FetchNewEvents();
        void Tick(float deltaTime);
        PublicProfile ProfileOf(int playerId);
    }
}
