namespace QuaviVex.Presentation.UI
{
    using System.Collections.Generic;
    using QuaviVex.Core;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.UIElements;

    /// <summary>
    /// The High Noon street duel. For whoever is facing the other duellist it is a reaction test:
    /// a random "STEADY…" wait and then the <c>DRAW!</c> signal. The time from the signal to the
    /// click is sent as the answer; clicking before the signal counts as too early. The opponent
    /// sees a quiet "… is drawing…". Everyone still in the game sees the result panel with both
    /// reaction times and who hit whom.
    /// </summary>
    internal sealed class ShowdownOverlay
    {
        // ---- public view per frame ----------------------------------------

        public bool IsDrawing => state == State.Steady || state == State.Draw;
        /// <summary>
        /// Stays -1 until the first answer is sent. After that it holds the last value sent,
        /// including TooEarly.
        /// </summary>
        public int LastReaction { get; private set; } = -1;

        // ---- state machine --------------------------------------------------

        private enum State { Idle, Waiting, Steady, Draw }

        /// <summary>How long a busy action director may hold back the start of the draw.</summary>
        private const double MaxSceneWait = 4;

        /// <summary>How long the street scene may hold back the draw before it starts anyway.</summary>
        private const double MaxIntroWait = 18;

        /// <summary>The answer sent when the player clicks before the signal.</summary>
        private const int TooEarly = 99999;

        /// <summary>The slowest reaction time that is sent.</summary>
        private const int MaxReaction = 5000;

        // ---- elements ---------------------------------------------------------

        private readonly VisualElement layer;
        private readonly VisualElement panel;
        private readonly Label title, edgeLine, signal, hint, result;

        /// <summary>
        /// Idle -&gt; Waiting when a request is taken up, Waiting -&gt; Steady when the scene and
        /// director allow, Steady -&gt; Draw when signalAt passes. Any state goes back to Idle once
        /// an answer is sent or the session stops asking us to respond.
        /// </summary>
        private State state = State.Idle;
        private bool drawRequested;
        private double waitSince;
        private double signalAt;
        private double drawnAt;
        private double resultUntil;
        private double sentUntil;
        private int requestCount;
        private readonly Dictionary<int, int> rounds = new Dictionary<int, int>();

        // ---- construction --------------------------------------------------------

        public ShowdownOverlay(VisualElement root)
        {
            layer = UiKit.Layer("showdown");
            title = UiKit.Text("HIGH NOON", "dc-noon-title");
            edgeLine = UiKit.Text("", "dc-noon-edge");
            signal = UiKit.Text("", "dc-noon-signal");
            hint = UiKit.Text("", "dc-noon-hint");
            result = UiKit.Text("", "dc-noon-result");
            panel = UiKit.Box("dc-noon")
                .With(title, signal, result);
            UiKit.IgnorePicking(panel);
            UiKit.IgnorePicking(hint);
            UiKit.IgnorePicking(edgeLine);
            // edge reason and controls sit OUTSIDE the panel (see dc-noon in the stylesheet).
            layer.Add(panel);
            layer.Add(hint);
            layer.Add(edgeLine);
            UiKit.Show(layer, false);
            root.Add(layer);
        }

        // ---- events from BOTH event streams ------------------------------------

        public void AddEvents(IReadOnlyList<GameEvent> events, PlayerView view)
        {
            foreach (GameEvent e in events)
            {
                switch (e.Type)
                {
                    case GameEventType.ResponseRequested:    // only a draw request aimed at us counts
                        // Several matching requests before the next Refresh collapse into one
                        // pending flag, while requestCount still counts each of them.
                        if (view != null && e.Target == view.ViewerId && e.Amount == (int)RequestKind.Draw)
                        {
                            drawRequested = true;
                            requestCount++;
                        }
                        break;

                    case GameEventType.HighNoon:    // the edge one duellist starts with
                        UiKit.SetLabel(edgeLine, EventText.NoonEdge(e, view) ?? "An even start");
                        // A new duel clears the round tally, so Wins reports 0 for both until the
                        // next DuelObjective arrives.
                        rounds.Clear();
                        break;

                    case GameEventType.GameStarted:
                        UiKit.SetLabel(edgeLine, "");
                        rounds.Clear();
                        break;

                    case GameEventType.DrawResult:
                        UiKit.SetLabel(result, ResultText(e, view));
                        // Uses realtime, so the 3.5 s window keeps running when Time.timeScale is
                        // 0.
                        resultUntil = Now + 3.5;
                        break;

                    case GameEventType.DuelRound:                            // "who has how many rounds"
                        // Missing or non-numeric text leaves loserTime at 0 instead of failing.
                        int.TryParse(e.Text, out int loserTime);
                        rounds[e.Actor] = e.Amount;
                        rounds[e.Target] = loserTime;
                        // This indexes Players by player id, so ids must match list positions.
                        // Each objective appends one more line to the current result text.
                        if (view != null && view.Players[e.Target].IsAlive)      // the round count is only shown while the loser is still alive
                        {
                            UiKit.SetLabel(result, result.text + "\n" + Loc.F("Rounds: {0} {1} – {2} {3}", EventText.Name(e.Actor, view), e.Amount, loserTime, EventText.Name(e.Target, view)));
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Real time ignores Time.timeScale, so reaction times and display windows are unaffected
        /// by a paused game.
        /// </summary>
        private static double Now => Time.realtimeSinceStartupAsDouble;
        private static string Seconds(int ms) => EventText.DrawTime(ms);

        private static string ResultText(GameEvent e, PlayerView view)
        {
            // Null or unparsable text counts as 0 ms.
            int loserTime = e.Text != null && int.TryParse(e.Text, out int v) ? v : 0;
            int winner = Game.DrawWinner(e.Actor, e.Amount, e.Target, loserTime);
            string times = EventText.Name(e.Actor, view) + " " + Seconds(e.Amount) + "  ·  " + EventText.Name(e.Target, view) + " " + Seconds(loserTime);
            // A negative winner is shown as "Nobody hit."
            if (winner < 0)
            {
                return times + "\nNobody hit.";
            }

            int loser = winner == e.Actor ? e.Target : e.Actor;
            if (view != null && winner == view.ViewerId)
            {
                return times + "\n" + Loc.F("You hit {0}!", EventText.Name(loser, view));
            }

            if (view != null && loser == view.ViewerId)
            {
                return times + "\n" + Loc.F("{0} hits you!", EventText.Name(winner, view));
            }

            return times + "\n" + Loc.F("{0} hits {1}!", EventText.Name(winner, view), EventText.Name(loser, view));
        }

        // ---- per frame ------------------------------------------------------------

        public void Refresh(IGameSession session, ActionDirector actions)
        {
            PlayerView view = session?.View;
            bool drawing = view != null && view.Phase == Phase.Responding && view.RequestKind == RequestKind.Draw;
            // Once the game is Completed the result stays hidden, even inside its 3.5 s window.
            bool showResult = Now < resultUntil && (view == null || view.Phase != Phase.GameOver);
            // While StreetDuel.Holding is set, the whole layer is hidden, even mid-draw.
            UiKit.Show(layer, (drawing || showResult || IsDrawing) && !StreetDuel.Holding);
            UiKit.Show(result, showResult);
            layer.pickingMode = IsDrawing ? PickingMode.Position : PickingMode.Ignore;   // while drawing the click belongs to the duel

            // Without a view, everything resets and a pending request is dropped.
            if (view == null)
            {
                state = State.Idle;
                drawRequested = false;
                return;
            }

            // A pending draw request starts the wait as soon as the session asks us to respond.
            if (drawRequested && (state == State.Idle || state == State.Waiting)
                && view.MustRespond && view.RequestKind == RequestKind.Draw)
            {
                // Consumed once per wait. A request arriving during Steady or Draw stays pending
                // until the state drops back. One arriving during Waiting restarts waitSince.
                drawRequested = false;
                state = State.Waiting;
                waitSince = Now;
            }

            // Losing MustRespond aborts a wait or signal without sending anything.
            if (!view.MustRespond && state != State.Idle)
            {
                state = State.Idle;
            }

            switch (state)
            {
                case State.Waiting:
                    UiKit.SetLabel(signal, "");
                    UiKit.SetLabel(hint, "Hand over your holster…");
                    // Both limits count from waitSince. Once the intro has held for more than 4 s,
                    // a busy action director no longer delays the signal.
                    if (StreetDuel.Holding && Now - waitSince < MaxIntroWait)
                    {
                        break;                                   // the scene is still talking
                    }

                    // Wait while another action is still resolving, but no longer than MaxSceneWait.
                    if (actions == null || !actions.IsBusy || Now - waitSince > MaxSceneWait)
                    {
                        state = State.Steady;
                        // The signal comes between 1.4 and 3.6 s after STEADY appears, so its
                        // moment cannot be learned.
                        signalAt = Now + Random.Range(1.4f, 3.6f);
                    }

                    break;

                case State.Steady:
                    UiKit.SetLabel(signal, "STEADY…");
                    signal.EnableInClassList("dc-noon-signal--draw", false);
                    UiKit.SetLabel(hint, "Click (or Space) on DRAW! – not a moment sooner.");
                    // Checked before the signalAt test, so a press in the frame the signal becomes
                    // due still counts as too early.
                    if (Pressed())
                    {
                        Send(session, TooEarly);   // jumped the gun
                    }
                    else if (Now >= signalAt)
                    {
                        state = State.Draw;
                        // Reaction time is measured from this frame, the same frame that first
                        // shows DRAW!.
                        drawnAt = Now;
                    }

                    break;

                case State.Draw:
                    UiKit.SetLabel(signal, "DRAW!");
                    signal.EnableInClassList("dc-noon-signal--draw", true);
                    UiKit.SetLabel(hint, "");
                    if (Pressed())
                    {
                        // Time is sampled per frame. A click 0.2374 s after drawnAt sends 237, and
                        // a click after 7 s sends 5000.
                        Send(session, Mathf.Clamp((int)((Now - drawnAt) * 1000), 0, MaxReaction));
                    }

                    break;

                default:
                    signal.EnableInClassList("dc-noon-signal--draw", false);
                    if (drawing)
                    {
                        // Keeps "Too early!" or the sent time visible for 1.5 s after Send.
                        if (Now >= sentUntil)
                        {
                            UiKit.SetLabel(signal, "");
                        }

                        // The responder sees no hint here; everyone else sees who is drawing.
                        UiKit.SetLabel(hint, view.MustRespond ? "" : Loc.F("{0} is drawing…", EventText.Name(view.Responder, view)));
                    }
                    else
                    {
                        UiKit.SetLabel(hint, "");
                    }

                    break;
            }

            UiKit.SetLabel(title, drawing || showResult ? Duellists(view) : "HIGH NOON");
            UiKit.Show(edgeLine, drawing && edgeLine.text.Length > 0);
        }

        private string Duellists(PlayerView view)
        {
            List<int> alive = new List<int>();
            foreach (PublicPlayerInfo p in view.Players)
            {
                if (p.IsAlive)
                {
                    alive.Add(p.Id);
                }
            }

            // Names appear only with exactly two players alive; otherwise the title stays plain.
            if (alive.Count != 2)
            {
                return "HIGH NOON";
            }

            string a = EventText.Name(alive[0], view);
            string b = EventText.Name(alive[1], view);
            // With rounds, e.g. "HIGH NOON · A  2 – 1  B". alive[0] is always on the left.
            return view.Config.DuelRounds > 0
                ? string.Format("{0} · {1}  {2} – {3}  {4}", Loc.T("HIGH NOON", true), a, Wins(alive[0]), Wins(alive[1]), b)
                : Loc.T("HIGH NOON", true) + " · " + Loc.F("{0} vs {1}", a, b);
        }

        private int Wins(int id) => rounds.TryGetValue(id, out int n) ? n : 0;

        private static bool Pressed()
        {
            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;
            // Either device may be absent, in which case it simply never counts as pressed.
            return (mouse != null && mouse.leftButton.wasPressedThisFrame)
                || (keyboard != null && (keyboard.spaceKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame));
        }

        private void Send(IGameSession session, int ms)
        {
            // The state goes to Idle before Respond, so a second press in the same frame cannot
            // send again.
            LastReaction = ms;
            state = State.Idle;
            sentUntil = Now + 1.5;
            session.Respond(ms);
            UiKit.SetLabel(signal, ms == TooEarly ? "Too early!" : EventText.DrawTime(ms));
            UiKit.SetLabel(hint, "");
        }

        public int RequestCount => requestCount;
    }
}
