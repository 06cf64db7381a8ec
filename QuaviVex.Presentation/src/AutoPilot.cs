using System.Collections.Generic;
using UnityEngine;
using QuaviVex.Core;
using QuaviVex.Core.Bots;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// Plays the local seat automatically with <see cref="SmartBot"/> – for demos,
    /// recordings, and self-testing the UI and live transport. Off by default; toggle by
    /// setting Active. In online mode this drives the local seat like any other player.
    /// </summary>
    public class AutoPilot : MonoBehaviour
    {
        [SerializeField] GameController controller;
        [SerializeField] float delay = 0.15f;
        public bool Active { get; set; }

        IGameSession session;
        SmartBot bot;
        PlayerView lastActedOn;
        float timer;
        float actedAt;

        void OnEnable() { controller.EventsReceived += Observe; }
        void OnDisable() { controller.EventsReceived -= Observe; }

        void Observe(IReadOnlyList<GameEvent> events)
        {
            // Events that arrive before the first bot is created are not seen by it.
            if (!Active || bot == null) return;
            foreach (var e in events) bot.Observe(e);
        }

        void Update()
        {
            if (!Active) return;
            IGameSession s = controller.Session;
            PlayerView v = s?.View;
            if (v == null) return;
            // A new session gets a fresh bot and clears lastActedOn. The seed comes from
            // TickCount, so runs differ.
            if (s != session) { session = s; bot = new SmartBot(System.Environment.TickCount); lastActedOn = null; }
            // This relies on the session handing out a new PlayerView after each change; the same
            // reference means nothing has moved since the last command.
            if (v == lastActedOn)
            {
                // The transport ignored the bot's move (bubbles, busy animations, a request it
                // could not answer): fall back to the always-legal exit after three seconds.
                if (Time.time - actedAt > 3f && v.Phase != Phase.GameOver)
                {
                    // Resetting the timestamp makes the fallback retry every three seconds while
                    // the view stays the same.
                    actedAt = Time.time;
                    if (v.MustRespond)
                    {
                        Debug.Log("[QuaviVex] AutoPilot: move refused – passing");
                        s.Respond(null);       // always-legal escapes
                    }
                    else if (v.Phase == Phase.Playing && v.CurrentPlayer == v.ViewerId)
                    {
                        Debug.Log("[QuaviVex] AutoPilot: move refused – ending the turn");
                        s.EndTurn();
                    }
                }
                return;
            }
            bool showdown = v.MustRespond && v.RequestKind == RequestKind.Draw;
            if (StreetDuel.Holding && showdown) return;     // the full-screen draw sequence is showing
            timer += Time.deltaTime;
            // The timer runs on scaled time, so time scale slows the bot.
            if (timer < (showdown ? 2.6f : delay)) return;  // duel cards reveal one at a time – do not shout over them
            timer = 0;
            BotCommand cmd = bot.Decide(v);
            // A None command leaves lastActedOn unset, so the bot asks again after the next delay.
            if (cmd.Type == BotCommandType.None) return;
            lastActedOn = v;        // trust the command; the transport executes it
            actedAt = Time.time;
            switch (cmd.Type)
            {
                case BotCommandType.ChooseCharacter: s.ChooseCharacter(cmd.CharacterId); break;
                case BotCommandType.PlayCard: s.PlayCard(cmd.CardUid, cmd.Target, cmd.TargetCard); break;
                // A negative CardUid means pass, which is sent as null.
                case BotCommandType.Respond: s.Respond(cmd.CardUid < 0 ? (int?)null : cmd.CardUid); break;
                case BotCommandType.EndTurn: s.EndTurn(); break;
            }
        }
    }
}
