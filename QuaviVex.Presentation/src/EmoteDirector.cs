using System;
using System.Collections;
using System.Collections.Generic;
using QuaviVex.Core;
using QuaviVex.Core.Net;
using UnityEngine;

namespace QuaviVex.Presentation
{
    // The wordless side of a game: speech bubbles, ghost talk, hauntings,
    // a quip when something big happens and a hurry-up when someone sits
    // on their turn too long. Nothing here is a rule; in online games
    // what other seats say is whatever their own client reports.
    public class EmoteDirector : MonoBehaviour
    {
        // The phrase set is fixed and numbered, so every client of a
        // table draws the same bubble for the same id.
        public static readonly string[] Phrases =
        {
            "Howdy, folks!",
            "Nice shot!",
            "Not even close!",
            "Cheers!",
            "I'll remember that.",
            "Hurry it up!",
            "Hmm…",
            "Good game.",
            "Oh, come on!",
            "You cheating snake!",
            "Wait till my turn…",
            "We'll meet again.",
        };

        /// <summary>
        /// These ids index Phrases and travel on the wire, so reordering either list changes what
        /// every client shows for an id.
        /// </summary>
        public const int Hello = 0;
        public const int NiceShot = 1;
        public const int Missed = 2;
        public const int Cheers = 3;
        public const int Remember = 4;
        public const int Hurry = 5;
        public const int Hmm = 6;
        public const int GoodGame = 7;
        public const int NoWay = 8;
        public const int Cheat = 9;
        public const int MyTurn = 10;
        public const int SeeYou = 11;

        // Ghosts have their own voice, spoken by dead players.
        public static readonly string[] GhostPhrases =
        {
            "Boo!",
            "Told you so.",
            "Called it!",
            "Watch your back…",
            "Rest easy, partner.",
            "Save me a seat.",
            "Ooooh…",
            "Not him, you fool!",
            "Seen this before.",
            "See you down here.",
            "Heh, heh, heh.",
            "Good game.",
        };

        public static readonly string[] Hauntings =
        {
            "Swing the lamp",
            "Rattle a bottle",
            "Snuff the candles",
            "Creak a chair",
        };

        // Ghost phrases ride the emote wire offset by GhostBase, and a
        // haunting is a phrase in a range of its own that no client acts
        // on as chat, only as a scene.
        public const int GhostBase = 32;
        /// <summary>
        /// Phrases must stay under 32 entries and GhostPhrases under 32 too, or the ranges overlap.
        /// With the lists as they are, ghost "Boo!" is 32, ghost "Good game." is 43 and "Creak a
        /// chair" is 67.
        /// </summary>
        public const int HauntBase = 64;
        public const float HauntCooldown = 30f;

        public static bool IsGhostTalk(int phrase) =>
            phrase >= GhostBase && phrase < GhostBase + GhostPhrases.Length;

        public static bool IsHaunting(int phrase) =>
            phrase >= HauntBase && phrase < HauntBase + Hauntings.Length;

        // The text a phrase id stands for on either voice, or null when
        // the id is no speech at all.
        public static string TextOf(int phrase)
        {
            // Hauntings fall through to null as well.
            if (phrase >= 0 && phrase < Phrases.Length) return Phrases[phrase];
            if (IsGhostTalk(phrase)) return GhostPhrases[phrase - GhostBase];
            return null;
        }

        [SerializeField] private GameController controller;
        [SerializeField] private TableView table;
        [SerializeField] private SeatTarget[] seatTargets;
        [SerializeField] private float playerCooldown = 1.5f;
        [SerializeField] private float botCooldown = 12f;
        [SerializeField] private float tableCooldown = 3f;
        [SerializeField] private float hurryAfter = 30f;

        /// <summary>
        /// Starting at -100 makes the first haunt ready at once, since any unscaledTime minus -100
        /// is at least 100, past the 30 s cooldown.
        /// </summary>
        private float lastHaunt = -100f;
        private readonly Dictionary<int, float> nextBotHaunt = new();   // per dead bot
        private readonly Dictionary<int, float> lastSaid = new();   // per player
        private float lastAny = -100f;
        private int turnPlayer = -1;
        private float turnStartedAt;
        private bool hurried;
        private bool greeted;
        private RemoteClient boundClient;
        private readonly Dictionary<CharacterView, Coroutine> gestures = new();  // in flight, per head

        // (playerId, phraseId) for every statement, local or remote, that
        // the presentation just made public.
        public event Action<int, int> Emoted;
        public event Action<int, int> GhostSaid;
        public event Action<int, int> Haunted;

        // The local seat is dead while the game is still running.
        public bool LocalIsGhost
        {
            get
            {
                var view = controller.Session?.View;
                return view != null && view.ViewerId >= 0
                    && view.Phase != Phase.GameOver
                    && !view.Self.IsAlive;
            }
        }

        // Seconds of the local ghost's haunt cooldown left (0 = ready).
        public float HauntWait =>
            Mathf.Max(0f, HauntCooldown - (Time.unscaledTime - lastHaunt));

        public bool HauntLocal(int kind)
        {
            var view = controller.Session?.View;
            // LocalIsGhost being true also guarantees view is not null for the offline branch
            // below.
            if (!LocalIsGhost || kind < 0 || kind >= Hauntings.Length || HauntWait > 0f) return false;
            // The cooldown is spent before sending, so it applies even if nothing comes back.
            lastHaunt = Time.unscaledTime;
            // Online the wire id is HauntBase plus the kind, e.g. kind 2 is 66. Offline Haunted
            // gets the bare kind, the same as Say passes on.
            if (controller.Session is NetGameSession net) net.Client.SendEmote(HauntBase + kind);
            else Haunted?.Invoke(view.ViewerId, kind);
            return true;
        }

        private void OnEnable()
        {
            controller.EventsReceived += OnEvents;
            ActionDirector.OnSceneStart += DropGesture;
        }

        // A body that gets fresh choreography drops its one-shot gesture.
        private void DropGesture(CharacterView body)
        {
            if (body != null && gestures.TryGetValue(body, out var routine))
            {
                // No Rest pose is applied here, unlike when Gesture replaces one gesture with
                // another.
                if (routine != null) StopCoroutine(routine);
                gestures.Remove(body);
            }
        }

        private void OnDisable()
        {
            ActionDirector.OnSceneStart -= DropGesture;
            controller.EventsReceived -= OnEvents;
            // Clearing boundClient lets BindClient subscribe afresh after the next OnEnable.
            if (boundClient != null) boundClient.EmoteReceived -= OnNetworkEmote;
            boundClient = null;
        }

        /// <summary>
        /// Out-of-range ids and the GameOver phase count as not silenced, so anyone may speak once
        /// the game has ended.
        /// </summary>
        private bool Silenced(int playerId)
        {
            var view = controller.Session?.View;
            return view != null && view.Phase != Phase.GameOver
                && playerId >= 0 && playerId < view.Players.Count
                && !view.Players[playerId].IsAlive;
        }

        // Local input. Online it is sent through the session's client;
        // offline it is said at once.
        public bool SayLocal(int phrase)
        {
            var view = controller.Session?.View;
            if (view == null) return false;
            // The same button speaks ghost voice once you are one; the
            // living phrases are refused off the dead.
            if (LocalIsGhost && phrase >= 0 && phrase < GhostPhrases.Length) phrase += GhostBase;
            else if (Silenced(view.ViewerId)) return false;
            // The per-player cooldown is checked only for local input; remote statements are shown
            // whenever they arrive.
            if (lastSaid.TryGetValue(view.ViewerId, out float at) && Time.unscaledTime - at < playerCooldown)
                return false;

            // Online nothing is shown here; only the send happens.
            if (controller.Session is NetGameSession net)
            {
                // The rate limit is kept on the sender too.
                lastSaid[view.ViewerId] = Time.unscaledTime;
                net.Client.SendEmote(phrase);
                return true;
            }
            Say(view.ViewerId, phrase);
            return true;
        }

        // Follows the session's network client: subscribed while the
        // session is a net one, released when it changes.
        private void BindClient()
        {
            var client = (controller.Session as NetGameSession)?.Client;
            // Called every frame; this guard keeps one subscription per client and skips all work
            // when nothing changed.
            if (ReferenceEquals(client, boundClient)) return;
            if (boundClient != null) boundClient.EmoteReceived -= OnNetworkEmote;
            boundClient = client;
            if (boundClient != null) boundClient.EmoteReceived += OnNetworkEmote;
        }

        private void OnNetworkEmote(int playerId, int phrase) => Say(playerId, phrase);

        // One statement, from any seat: hauntings and ghost talk only
        // from the dead, living phrases only from the living, and ids
        // outside every range are ignored.
        public void Say(int playerId, int phrase)
        {
            var view = controller.Session?.View;
            // With no view or an unknown seat, ghost is false, so hauntings and ghost talk from it
            // are dropped.
            bool ghost = view != null && playerId >= 0 && playerId < view.Players.Count
                && !view.Players[playerId].IsAlive;
            if (IsHaunting(phrase))
            {
                // Haunted receives the kind 0 to 3, not the wire id.
                if (ghost && view.Phase != Phase.GameOver) Haunted?.Invoke(playerId, phrase - HauntBase);
                return;
            }
            if (IsGhostTalk(phrase))
            {
                // Ghost talk is heard only by a local ghost.
                if (!ghost || view.ViewerId < 0 || view.Self.IsAlive) return;
                // Ghost talk sets the speaker's cooldown but not lastAny, so it does not hold back
                // living bots.
                lastSaid[playerId] = Time.unscaledTime;
                GhostSaid?.Invoke(playerId, phrase - GhostBase);
                return;
            }
            if (phrase < 0 || phrase >= Phrases.Length) return;
            if (Silenced(playerId)) return;
            lastSaid[playerId] = Time.unscaledTime;
            // Every living statement, a human's too, starts the table-wide pause that Maybe
            // checks.
            lastAny = Time.unscaledTime;
            if (controller.CurrentMode == GameController.Mode.Online)
                Debug.Log($"[QuaviVex] Emote from player {playerId}: {Phrases[phrase]}");
            Gesture(CharacterOf(playerId), phrase);
            Emoted?.Invoke(playerId, phrase);
        }

        // Plays the phrase's gesture on the speaker's body, replacing
        // whatever gesture is still in flight.
        private void Gesture(CharacterView body, int phrase)
        {
            if (body == null || !body.gameObject.activeInHierarchy) return;
            // The old gesture is stopped and the body rested first, so two gestures never run on
            // one head.
            if (gestures.TryGetValue(body, out var previous) && previous != null)
            {
                StopCoroutine(previous);
                EmoteGestures.Rest(body);
            }
            // Inactive or missing bodies get no entry, so the map holds only gestures that really
            // started.
            gestures[body] = StartCoroutine(GestureThenForget(body, phrase));
        }

        private IEnumerator GestureThenForget(CharacterView body, int phrase)
        {
            yield return EmoteGestures.Play(body, phrase);
            // A stopped routine never reaches this line; whoever stops it also removes or
            // overwrites the entry.
            gestures.Remove(body);
        }

        // Whose head answers a player id; the local player and seats
        // without a target have none.
        private CharacterView CharacterOf(int playerId)
        {
            // The local player's own seat never gestures.
            if (table.View == null || playerId < 0 || playerId == table.LocalId) return null;
            int seat = table.SeatOf(playerId);
            foreach (var target in seatTargets)
                if (target.SeatIndex == seat) return target.Character;
            return null;
        }

        private bool IsBot(int playerId)
        {
            var view = controller.Session?.View;
            // Bots exist only offline; there every living seat other than the viewer counts as
            // one.
            return controller.CurrentMode == GameController.Mode.Offline
                && view != null && playerId >= 0 && playerId < view.Players.Count
                && playerId != view.ViewerId && view.Players[playerId].IsAlive;
        }

        private void Maybe(int playerId, int phrase, float chance)
        {
            // The chance is the probability of speaking: 0.35 passes about 35% of the time. A
            // player id of -1 from RandomBot fails IsBot and does nothing.
            if (!IsBot(playerId) || UnityEngine.Random.value > chance) return;
            if (Time.unscaledTime - lastAny < tableCooldown) return;
            if (lastSaid.TryGetValue(playerId, out float at) && Time.unscaledTime - at < botCooldown) return;
            // Claimed when scheduling, not when speaking, so only one reaction per event batch can
            // pass the table pause.
            lastAny = Time.unscaledTime;     // table-wide limit for all speakers
            StartCoroutine(SayLater(playerId, phrase, UnityEngine.Random.Range(0.4f, 1.1f)));
        }

        private IEnumerator SayLater(int playerId, int phrase, float delay)
        {
            // The bot's own cooldown starts only when Say runs after this delay.
            yield return new WaitForSecondsRealtime(delay);
            // The bot might have died in the meantime; say nothing then.
            if (IsBot(playerId)) Say(playerId, phrase);
        }

        private bool IsDeadBot(int playerId)
        {
            var view = controller.Session?.View;
            return controller.CurrentMode == GameController.Mode.Offline
                && view != null && view.Phase != Phase.GameOver
                && playerId >= 0 && playerId < view.Players.Count
                && playerId != view.ViewerId && !view.Players[playerId].IsAlive;
        }

        private int RandomDeadBot(int except = -1)
        {
            var view = controller.Session?.View;
            if (view == null) return -1;
            var dead = new List<int>();
            for (int i = 0; i < view.Players.Count; i++)
                if (i != except && IsDeadBot(i)) dead.Add(i);
            return dead.Count > 0 ? dead[UnityEngine.Random.Range(0, dead.Count)] : -1;
        }

        // A dead bot's ghost talk, only heard while the local player is
        // a ghost too.
        private void MaybeGhost(int playerId, int ghostPhrase, float chance)
        {
            if (!LocalIsGhost || !IsDeadBot(playerId) || UnityEngine.Random.value > chance) return;
            if (Time.unscaledTime - lastAny < tableCooldown) return;
            if (lastSaid.TryGetValue(playerId, out float at) && Time.unscaledTime - at < botCooldown) return;
            lastAny = Time.unscaledTime;
            StartCoroutine(GhostLater(playerId, ghostPhrase, UnityEngine.Random.Range(0.8f, 1.8f)));
        }

        private IEnumerator GhostLater(int playerId, int ghostPhrase, float delay)
        {
            yield return new WaitForSecondsRealtime(delay);
            // Both conditions are checked again after the delay, since the local player's state
            // may have changed.
            if (IsDeadBot(playerId) && LocalIsGhost) Say(playerId, GhostBase + ghostPhrase);
        }

        // Every dead bot haunts the table now and then, at a random
        // interval and with a random kind of haunting.
        private void BotHaunts()
        {
            var view = controller.Session?.View;
            if (controller.CurrentMode != GameController.Mode.Offline || view == null
                || view.Phase == Phase.GameOver) return;
            for (int i = 0; i < view.Players.Count; i++)
            {
                if (!IsDeadBot(i)) continue;
                // A newly dead bot waits 20 to 60 s before its first haunt, then 45 to 110 s
                // between haunts. Neither the table pause nor lastHaunt applies.
                if (!nextBotHaunt.TryGetValue(i, out float next))
                    nextBotHaunt[i] = Time.unscaledTime + UnityEngine.Random.Range(20f, 60f);
                else if (Time.unscaledTime >= next)
                {
                    nextBotHaunt[i] = Time.unscaledTime + UnityEngine.Random.Range(45f, 110f);
                    Haunted?.Invoke(i, UnityEngine.Random.Range(0, Hauntings.Length));
                }
            }
        }

        private int RandomBot(int except = -1)
        {
            var view = controller.Session?.View;
            if (view == null) return -1;
            var living = new List<int>();
            for (int i = 0; i < view.Players.Count; i++)
                if (i != except && IsBot(i)) living.Add(i);
            return living.Count > 0 ? living[UnityEngine.Random.Range(0, living.Count)] : -1;
        }

        private void OnEvents(IReadOnlyList<GameEvent> events)
        {
            var view = controller.Session?.View;
            if (view == null) return;

            foreach (var ev in events)
            {
                switch (ev.Type)
                {
                    case GameEventType.GameStarted:
                        // Per-game state. lastAny and turnPlayer carry over.
                        lastSaid.Clear();
                        nextBotHaunt.Clear();
                        lastHaunt = -100f;
                        greeted = false;
                        break;

                    case GameEventType.TurnStarted:
                        turnPlayer = ev.Actor;
                        turnStartedAt = Time.unscaledTime;
                        hurried = false;
                        if (!greeted)
                        {
                            greeted = true;
                            // Greeted is set even if Maybe stays silent, so a game gets at most
                            // one greeting attempt.
                            Maybe(RandomBot(), Hello, 0.9f);
                        }
                        break;

                    case GameEventType.CardPlayed:
                        if (ev.Card?.Def.Effect == CardEffect.Duel) Maybe(ev.Actor, Cheers, 0.35f);
                        else if (ev.Card?.Def.Effect == CardEffect.Saloon) Maybe(RandomBot(), Cheers, 0.7f);
                        break;

                    case GameEventType.DynamitePassed:
                        Maybe(ev.Actor, Cheers, 0.5f);
                        break;

                    case GameEventType.Responded:
                        if (ev.Card?.Def.Effect == CardEffect.Dodge) Maybe(ev.Actor, Missed, 0.3f);
                        break;

                    case GameEventType.Accused:
                        if (ev.Flag) Maybe(ev.Actor, Cheat, 0.8f);       // "You cheating snake!"
                        else Maybe(ev.Target, NoWay, 0.6f);              // "Oh, come on!"
                        break;

                    case GameEventType.CardFlipped:
                        if (ev.Text == "barrel" && ev.Flag) Maybe(ev.Actor, Missed, 0.3f);
                        break;

                    case GameEventType.Damaged:
                        // The split gives 25% Remember, 20% NoWay, 15% MyTurn and 40% NiceShot
                        // from another bot. Each then has its own chance, e.g. NoWay overall 0.2 ×
                        // 0.35 = 7%.
                        float r = UnityEngine.Random.value;
                        if (r < 0.25f) Maybe(ev.Target, Remember, 0.35f);
                        else if (r < 0.45f) Maybe(ev.Target, NoWay, 0.35f);          // "Oh, come on!"
                        else if (r < 0.6f) Maybe(ev.Target, MyTurn, 0.35f);      // "Wait till my turn…"
                        else Maybe(RandomBot(ev.Target), NiceShot, 0.2f);
                        break;

                    case GameEventType.CardStolen:
                        Maybe(ev.Target, Cheat, 0.3f);  // "You cheating snake"
                        break;

                    case GameEventType.PlayerEliminated:
                        // Target is used whenever it is set (0 or more); Actor only when it is
                        // negative.
                        int shooter = ev.Target >= 0 ? ev.Target : ev.Actor;
                        if (UnityEngine.Random.value < 0.5f) Maybe(shooter, SeeYou, 0.6f);
                        else Maybe(RandomBot(), Hmm, 0.35f);                  // "Hmm…"
                        if (shooter != view.ViewerId)
                            MaybeGhost(RandomDeadBot(shooter),
                                UnityEngine.Random.value < 0.5f ? 1 /* Told you so */ : 9 /* See you down here */, 0.5f);
                        break;

                    case GameEventType.GameOver:
                        if (view.Result != null)
                        {
                            foreach (var winner in view.Result.WinnerIds)
                            {
                                if (winner != view.ViewerId && winner >= 0 && winner < view.Players.Count
                                    && controller.CurrentMode == GameController.Mode.Offline)
                                {
                                    // SayLater skips Maybe's cooldowns, but its IsBot check keeps
                                    // a dead winner silent.
                                    StartCoroutine(SayLater(winner, GoodGame, 1.2f));  // "Good game."
                                    // Only the first eligible winner speaks.
                                    break;
                                }
                            }
                        }
                        break;
                }
            }
        }

        private void Update()
        {
            BindClient();
            BotHaunts();
            var view = controller.Session?.View;
            if (view == null || hurried) return;
            // Both checks must name the viewer, so a turn that has moved on never triggers a
            // hurry-up.
            if (view.Phase != Phase.Playing || turnPlayer != view.ViewerId || view.CurrentPlayer != view.ViewerId)
                return;
            if (Time.unscaledTime - turnStartedAt < hurryAfter) return;

            // Set before the attempt, so a hurry-up lost to a cooldown is not retried this turn.
            // Example: a turn starting at 100 s is hurried once, at 130 s.
            hurried = true;
            Maybe(RandomBot(), Hurry, 1f);   // "Hurry it up!"
        }
    }
}
