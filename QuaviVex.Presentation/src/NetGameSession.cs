/*
 * Adapts a RemoteClient to IGameSession for online play. Every action is sent as a BotCommand
 * through the client, and the view, errors, events and profiles are read back from it. It keeps no
 * game state of its own, so the local player id is -1 until the client holds a view.
 */
using System.Collections.Generic;
using QuaviVex.Core;
using QuaviVex.Core.Bots;
using QuaviVex.Core.Net;

namespace QuaviVex.Presentation
{
    public sealed class NetGameSession : IGameSession
    {
        /// <summary>
        /// Shared with GameController through Client, which reads the lobby game number and
        /// host-lost state from it.
        /// </summary>
        private readonly RemoteClient client;

        public NetGameSession(RemoteClient client)
        {
            this.client = client;
        }

        /// <summary>The host's record of who sits where and what they look like.</summary>
        public QuaviVex.Core.Net.PublicProfile ProfileOf(int playerId)
            => client.Profiles.TryGetValue(playerId, out var p) ? p : null;

        public RemoteClient Client => client;

        public int LocalPlayerId => client.View?.ViewerId ?? -1;

        public PlayerView View => client.View;

        public string LastError => client.LastError;

        public int ErrorSerial => client.ErrorSerial;

        public ActionResult ChooseCharacter(string characterId)
        {
            return client.Send(BotCommand.Choose(characterId));
        }

        public ActionResult PlayCard(int cardUid, int targetId = -1, int targetCardUid = -1)
        {
            return client.Send(BotCommand.Play(cardUid, targetId, targetCardUid));
        }

        public ActionResult Respond(int? cardUid)
        {
            // Declining to respond, a null card, goes over the wire as card -1.
            return client.Send(BotCommand.Respond(cardUid ?? -1));
        }

        public ActionResult EndTurn()
        {
            return client.Send(BotCommand.EndTurn);
        }

        public List<GameEvent> FetchNewEvents()
        {
            return client.FetchNewEvents();
        }

        /// <summary>
        /// Nothing is stepped here, unlike the offline session; bot delay and the timeouts are set
        /// on the host instead.
        /// </summary>
        public void Tick(float deltaTime)
        {
            // Hand the local profile to the client every tick.
            client.SetProfile(PlayerProfile.Current.ToPublic());
        }
    }
}
