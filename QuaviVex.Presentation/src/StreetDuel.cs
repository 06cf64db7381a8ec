using System.Collections;
using System.Collections.Generic;
using QuaviVex.Core;
using QuaviVex.Core.Net;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// When a duel begins, the two players walk out into the street and face
    /// each other on two marks. The characters nobody plays this game come out
    /// to watch from the boardwalks, not between the two. A film-style intro,
    /// the wind, the town clock and the crowd go with it.
    /// </summary>
    public sealed class StreetDuel : MonoBehaviour
    {
        public static StreetDuel Current { get; private set; }

        [SerializeField] GameController controller;
        [SerializeField] Transform markNear, markFar;
        [Tooltip("How many of the characters nobody plays this game come out to " +
                 "watch from the boardwalks.")]
        [SerializeField] int spectators = 5;
        [Tooltip("Sideways from the duel line to where the onlookers stand.")]
        [SerializeField] float spectatorOffset = 4.3f;
        [SerializeField] float cameraFov = 48f;
        [Tooltip("Rolls across the street now and then while they stare each other down.")]
        [SerializeField] GameObject tumbleweedPrefab;

        [Header("Sound (wind, the town clock striking twelve, the crowd falling silent)")]
        [SerializeField] AudioClip towerBell;
        [SerializeField] AudioClip windLoop;
        [Tooltip("Crowd murmur under the wind. Left empty: a made-up one sounded like " +
                 "running water – only a real recording belongs here.")]
        [SerializeField] AudioClip crowdLoop;
        [SerializeField] AudioClip crowdGasp;
        [SerializeField, Range(0f, 1f)] float windVolume = 0.35f;
        [SerializeField, Range(0f, 1f)] float crowdVolume = 0.45f;

        [Header("Intro (film style: wide shot, split screen, hand, eyes)")]
        [SerializeField] bool playIntro = true;

        readonly Dictionary<int, CharacterView> figures = new Dictionary<int, CharacterView>();
        readonly List<CharacterView> crowd = new List<CharacterView>();
        ActionDirector actions;
        Camera leftCam, rightCam;
        RenderTexture leftRt, rightRt;
        Transform tumbleweed;

        /// <summary>The street intro is running: arrivals hold until it is done.</summary>
        public static bool IntroPlaying { get; private set; }
        /// <summary>The two are still walking out into the street.</summary>
        public static bool GoingOut { get; private set; }
        /// <summary>Nothing may be batched past while they walk out or the intro
        /// plays.</summary>
        public static bool Holding => GoingOut || IntroPlaying;
        /// <summary>0..1: the stage is black while they walk out.</summary>
        public static float Blackout { get; private set; }
        /// <summary>0..1: the split screen of the two duellists' face shots
        /// (default 0).</summary>
        public static float Split { get; private set; }
        /// <summary>Each duellist's own face-shot camera texture at the split
        /// screen. Null outside it.</summary>
        public static Texture LeftShot { get; private set; }
        public static Texture RightShot { get; private set; }

        /// <summary>Captions for the split screen: character and player names.</summary>
        public static string LeftName { get; private set; } = "";
        public static string RightName { get; private set; } = "";
        public static string LeftPlayer { get; private set; } = "";
        public static string RightPlayer { get; private set; } = "";
        /// <summary>0..1: how far the music is turned down under the duel.</summary>
        public static float MusicDuck { get; private set; } = 1f;

        public bool Active => figures.Count > 0;
        public Transform MarkNear => markNear;
        public Transform MarkFar => markFar;
        public float SpectatorOffset => spectatorOffset;

        // A player's figure on the mark, valid only while the duel is staged.
        public CharacterView FigureOf(int playerId)
        {
            // The != null test also catches a figure that was destroyed but is still in the
            // dictionary.
            return figures.TryGetValue(playerId, out CharacterView v) && v != null ? v : null;
        }

        void OnEnable()
        {
            // The last enabled instance becomes Current; OnDisable resets it only if it is still
            // this one.
            Current = this;
            if (controller)
                controller.EventsReceived += OnEvents;
        }

        void OnDisable()
        {
            if (controller) controller.EventsReceived -= OnEvents;
            Clear();
            if (Current == this) Current = null;
        }

        void Update()
        {
            // Clear also stops the street coroutines and frees the camera shot.
            if (Active && (controller.Session == null || controller.CurrentMode == GameController.Mode.Menu))
                Clear();                          // back home: the street empties

            // The SFX slider scales the wind and the crowd. Outside a duel both
            // ramp down.
            float sfx = Sfx;
            // Ramps at 0.5 per second of real time; e.g. up to 0.35 × 0.8 = 0.28 takes about 0.56
            // s.
            windLevel = Mathf.MoveTowards(windLevel, Active ? windVolume * sfx : 0f, Time.unscaledDeltaTime * 0.5f);
            UpdateWind();
            if (murmur != null)
                murmur.volume = Mathf.MoveTowards(murmur.volume,
                                                  Active ? crowdTarget * crowdVolume * sfx : 0f,
                                                  Time.unscaledDeltaTime * 0.6f);
            // The music duck eases back with the last duel.
            if (!Active) MusicDuck = Mathf.MoveTowards(MusicDuck, 1f, Time.unscaledDeltaTime * 1f);
        }

        // ---------- Sound: the wind and the crowd ----------
        // The wind under the duel, the crowd's murmur around the onlookers, the
        // bell striking twelve.
        static float Sfx => PlayerPrefs.GetFloat("dc.sfxVolume", 0.8f);

        AudioSource wind, windNext, murmur, oneShots;
        float crowdTarget, windLevel, windHandover;
        // Two timer-driven sources fade into each other, so the wind loops
        // without a seam.
        const float WindCrossfade = 3f;

        AudioSource Source(string name, AudioClip clip, bool loop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var s = go.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = loop;
            s.playOnAwake = false;
            s.spatialBlend = 0f;
            s.volume = 0f;
            return s;
        }

        // Two-source crossfade: each wind source plays the clip once and hands
        // over to the other before it ends.
        void UpdateWind()
        {
            if (wind == null || windNext == null || windLoop == null) return;
            if (windLevel <= 0.0001f)
            {
                if (wind.isPlaying) wind.Stop();
                if (windNext.isPlaying) windNext.Stop();
                return;
            }
            if (!wind.isPlaying && !windNext.isPlaying)
            {
                // The first source starts somewhere in the first half of the clip, leaving at
                // least half a clip before the first handover.
                wind.time = UnityEngine.Random.Range(0f, windLoop.length * 0.5f);
                wind.Play();
                windHandover = 0f;
            }
            // Start the next source when this one has less than the crossfade left.
            float left = windLoop.length - wind.time;
            if (!windNext.isPlaying && left < WindCrossfade)
            { windNext.time = 0f; windNext.Play(); }

            if (windNext.isPlaying)
            {
                windHandover = Mathf.Clamp01(1f - left / WindCrossfade);
                // wind does not loop, so once its clip runs out the handover is forced to
                // complete.
                if (!wind.isPlaying) windHandover = 1f; // the new source outlived it
            }
            // Equal power: cos+sin never dips the overlap below the tracks' own.
            wind.volume = windLevel * Mathf.Cos(windHandover * Mathf.PI * 0.5f);
            windNext.volume = windLevel * Mathf.Sin(windHandover * Mathf.PI * 0.5f);
            // After the swap the stopped source becomes windNext, ready to start again from zero
            // when the new one nears its own end.
            if (windHandover >= 1f)
            {
                wind.Stop();                          // the old source is done
                (wind, windNext) = (windNext, wind);
                windHandover = 0f;
            }
        }

        void StartSound()
        {
            // The wind sources never loop on their own; UpdateWind chains them. Only the murmur
            // loops natively.
            if (wind == null) wind = Source("Wind", windLoop, false);
            if (windNext == null) windNext = Source("WindNext", windLoop, false);
            if (murmur == null) murmur = Source("Crowd", crowdLoop, true);
            // A source with no clip, used only for PlayOneShot.
            if (oneShots == null) { oneShots = Source("OneShots", null, false); oneShots.volume = 1f; }
            if (crowdLoop != null && !murmur.isPlaying)
            {
                murmur.time = UnityEngine.Random.Range(0f, crowdLoop.length);
                murmur.Play();
            }
            // e.g. 1 × 0.45 × 0.8 gives a murmur volume of 0.36 once ramped.
            crowdTarget = 1f;
        }

        void OneShot(AudioClip clip, float volume)
        {
            if (clip == null || oneShots == null) return;
            // The SFX slider is read when the sound starts, not while it plays.
            oneShots.PlayOneShot(clip, volume * Sfx);
        }

        /// <summary>The square goes quiet for the duel.</summary>
        void Hush()
        {
            // The murmur fades toward zero at 0.6 per second.
            crowdTarget = 0f;
            // The music falls low too.
            MusicDuck = 0.35f;
        }

        // ---------- The game's own events ----------

        void OnEvents(IReadOnlyList<GameEvent> events)
        {
            foreach (var e in events)
            {
                switch (e.Type)
                {
                    case GameEventType.GameStarted:
                        Clear();                  // a new session: nothing is playing
                        break;

                    case GameEventType.HighNoon:
                        Begin(e.Actor, e.Target);
                        break;

                    case GameEventType.ResponseRequested:
                        // During the intro no hush is needed here: the intro ends with one.
                        if (Active && !IntroPlaying && e.Amount == 5)
                            Hush();               // quiet from the mercy on
                        break;

                    case GameEventType.DrawResult:
                        // A drawn card that wins a shot: the crowd gasps and the music
                        // comes back up. Text carries the deck size.
                        if (Active)
                        {
                            // A Text that does not parse leaves deckSize at 0.
                            int.TryParse(e.Text, out int deckSize);
                            // A result of 0 or more counts as a winning draw.
                            if (Game.DrawWinner(e.Actor, e.Amount, e.Target, deckSize) >= 0)
                            {
                                OneShot(crowdGasp, 0.55f);    // the room catches its breath
                                crowdTarget = 0.6f;           // and closes in to see it land
                                MusicDuck = 1f;
                            }
                        }
                        break;

                    case GameEventType.Fired:
                        {
                            var s = controller.Session?.View;
                            var body = FigureOf(e.Target);
                            // Only a target still alive reels; an eliminated one falls through
                            // PlayerEliminated.
                            if (body && s != null && s.Players[e.Target].IsAlive)
                                StartCoroutine(Grazed(body));
                            break;
                        }

                    case GameEventType.PlayerEliminated:
                        {
                            // A negative target falls back to the actor.
                            int who = e.Target >= 0 ? e.Target : e.Actor;
                            var body = FigureOf(who);
                            if (body)
                            {
                                StartCoroutine(Fall(body));
                                StartCoroutine(CrowdReacts(body));
                            }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Clears any staged duel and walks the two seats out into the street.
        /// </summary>
        public void Begin(int a, int b)
        {
            // Any duel already staged, or walking out, is dropped first, so a repeated High Noon
            // restarts cleanly.
            Clear();
            StartCoroutine(GoOut(a, b));
        }

        /// <summary>
        /// Waits for the running action to end, fades to black, stages the duel
        /// at full blackout and fades back in (or lets the intro do it).
        /// </summary>
        IEnumerator GoOut(int a, int b)
        {
            GoingOut = true;                      // holds start; nothing batches past

            // Let this tick's callbacks finish, then wait for the running burst
            // to end – at least 1.2 s, at most 2.8 s – before fading out.
            if (actions == null) actions = FindAnyObjectByType<ActionDirector>();
            // One frame first, so the rest of this tick's events are handled before waiting.
            yield return null;
            // Waits at least 1.2 s even when nothing is busy, and never more than 2.8 s. With no
            // ActionDirector in the scene only the minimum applies. Scaled time, unlike the sound
            // ramps.
            for (float t = 0f; t < 2.8f && (t < 1.2f || (actions != null && actions.IsBusy)); t += Time.deltaTime)
                yield return null;

            yield return new WaitForSeconds(0.3f);

            // Blackout runs 0 to 1 over 0.9 s, so the street is built while the screen is fully
            // black.
            yield return Shot(0.9f, k => Blackout = Smooth(k));
            // Cleared before the checks below, so every exit leaves the hold lifted.
            GoingOut = false;
            if (controller.Session == null || controller.CurrentMode == GameController.Mode.Menu)
            { Clear(); yield break; }

            // The game may have ended meanwhile: fade back instead of staging.
            if (controller.Session.View == null || controller.Session.View.Phase == Phase.GameOver)
            { yield return Shot(0.9f, k => Blackout = 1f - Smooth(k)); yield break; }

            Stage(a, b);
            // Fade back only when nothing was staged or there is no intro; with an intro, its wide
            // shot lifts the blackout.
            if (!Active || !playIntro)            // nobody staged: fade back in
                yield return Shot(0.9f, k => Blackout = 1f - Smooth(k));
            // else the fade-back IS the intro's wide shot.
        }

        void Stage(int a, int b)
        {
            var view = controller.Session?.View;
            if (view == null || markNear == null || markFar == null) return;

            int me = view.ViewerId;
            // Your own figure on the near mark.
            int near = b == me ? b : a;
            int far = near == a ? b : a;

            var A = Place(near, markNear, markFar);   // faces the other mark
            var B = Place(far, markFar, markNear);
            // A half-staged duel is torn down, since Active would already be true with one figure
            // placed.
            if (A == null || B == null) { Clear(); return; }
            A.LookAt(B.HeadPosition);
            B.LookAt(A.HeadPosition);

            Vector3 fwd = (markFar.position - markNear.position);
            fwd.y = 0; fwd.Normalize();
            // Horizontal unit vector to the right of the near-to-far line, given the flattened
            // fwd.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);

            Vector3 shotPos, shotLook;
            // The viewer's own duel gets an over-the-shoulder shot past the near figure; everyone
            // else gets a raised side view of the whole line.
            if (near == me)
            {
                shotPos = markNear.position - fwd * 2.4f + right * 0.85f + Vector3.up * 1.75f;
                shotLook = B.HeadPosition - Vector3.up * 0.25f;
            }
            else
            {
                Vector3 mid = (markNear.position + markFar.position) * 0.5f;
                shotPos = markNear.position - fwd * 6f + right * 3.2f + Vector3.up * 3f;
                shotLook = mid + Vector3.up * 1f;
            }

            GatherCrowd(view, A, B, fwd, right);
            if (tumbleweedPrefab != null) StartCoroutine(Tumbleweeds(fwd, right));
            StartSound();

            // The split-screen captions: character and player names.
            LeftName = (view.Players[near].Character?.Name ?? "").ToUpperInvariant();
            RightName = (view.Players[far].Character?.Name ?? "").ToUpperInvariant();
            LeftPlayer = EventText.Name(near, view);
            RightPlayer = EventText.Name(far, view);

            if (playIntro)
                StartCoroutine(Intro(A, B, fwd, right, shotPos, shotLook));
            else
            {
                // Without the intro the camera cuts straight to the duel shot and the square
                // hushes at once.
                TableInput.SetStreetShot(shotPos, shotLook, cameraFov);
                Hush();
            }
            Debug.Log($"[QuaviVex] High Noon in the street: seat {a} vs seat {b}, {crowd.Count} onlookers");
        }

        /// <summary>That player's character on the mark, facing the other mark,
        /// wearing the player's own look at the player's level.</summary>
        CharacterView Place(int playerId, Transform at, Transform facing)
        {
            var view = controller.Session?.View;
            // Out-of-range ids and empty seats give no figure.
            var c = view != null && playerId >= 0 && playerId < view.Players.Count
                ? view.Players[playerId].Character : null;
            if (c == null) return null;

            // Flattened so the figure stands upright even when the marks differ in height.
            Vector3 dir = facing.position - at.position;
            dir.y = 0;
            Vector3 feet = at.position;
            feet.y = Ground(feet, at.position.y);
            var body = Spawn(c.Id, feet, Quaternion.LookRotation(dir.normalized, Vector3.up),
                             "Duellist_");
            if (body == null) return null;

            // Without a profile the figure keeps the prefab's own look.
            var p = controller.Session.ProfileOf(playerId);
            if (p != null) CharacterLook.On(body.gameObject).Apply(p.LookFor(c.Id), p.Level);
            figures[playerId] = body;
            return body;
        }

        CharacterView Spawn(string characterId, Vector3 feet, Quaternion rotation, string prefix)
        {
            var roster = controller.Roster;
            var prefab = roster != null ? roster.Get(characterId) : null;
            // The roster's silhouette prefab counts as having no character: nothing is spawned.
            if (prefab == null || prefab == roster.Silhouette) return null;

            var go = Instantiate(prefab, feet, rotation, transform);
            go.name = prefix + characterId;
            // Colliders are stripped, so staged figures never show up in the Ground, TopIsFloor or
            // capsule probes, which test all layers.
            foreach (var col in go.GetComponentsInChildren<Collider>())
                Destroy(col);

            var body = go.GetComponent<CharacterView>();
            if (body == null) { Destroy(go); return null; }

            body.SetHoldingCards(false);
            body.SetStanding(true);            // put the mesh on its feet
            // StandingLift raises the root off the floor; Fall subtracts the same lift to find its
            // pivot.
            go.transform.position = feet + Vector3.up * body.StandingLift;
            return body;
        }

        /// <summary>
        /// Everybody else, watching. The onlookers stand to either side of the
        /// duel line rather than on it, spread along the street. The pool is a
        /// Fisher-Yates shuffle of the catalogue minus the characters in play,
        /// and nobody is spawned twice.
        /// </summary>
        void GatherCrowd(PlayerView view, CharacterView a, CharacterView b, Vector3 fwd, Vector3 right)
        {
            var playing = new HashSet<string>();
            foreach (var p in view.Players)
                if (p.Character != null) playing.Add(p.Character.Id);

            var pool = new List<string>();
            foreach (var c in CharacterCatalog.Default)
                if (!playing.Contains(c.Id)) pool.Add(c.Id);
            // Fisher-Yates: j is drawn from 0..i inclusive, so every order is equally likely.
            for (int i = pool.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                (pool[i], pool[j]) = (pool[j], pool[i]);
            }

            // Along the street as a fraction of the duel line (0 = at A, 1 = at B),
            // and the side they stand on.
            (float along, float side)[] spots =
            {
                (0.22f, -1f), (0.50f, -1f), (0.78f, -1f),
                (-0.18f, 1f), (1.30f, 1f),
                (0.36f, -1f), (0.64f, -1f),
            };
            // Onlookers face the midpoint between the two heads.
            Vector3 headsMid = (a.HeadPosition + b.HeadPosition) * 0.5f;
            int n = 0;
            // i walks the pool and n the spots, so a failed spawn moves on to the next character
            // but keeps the same spot. No more than seven onlookers ever appear, whatever
            // spectators says.
            for (int i = 0; i < pool.Count && n < Mathf.Min(spectators, spots.Length); i++)
            {
                (float along, float side) = spots[n];
                // LerpUnclamped is needed: the spots at -0.18 and 1.30 stand behind the near mark
                // and past the far one.
                Vector3 spot = Vector3.LerpUnclamped(markNear.position, markFar.position, along)
                             + right * side * (spectatorOffset + UnityEngine.Random.Range(-0.35f, 0.35f));
                spot = StandingSpot(spot, fwd, markNear.position.y); // feet on a floor, not in it
                Vector3 look = headsMid - spot;
                look.y = 0;
                var body = Spawn(pool[i], spot,
                                 Quaternion.LookRotation(look.normalized, Vector3.up),
                                 "Onlooker_");
                if (body == null) continue;
                body.LookAt(headsMid);
                crowd.Add(body);
                n++;
            }
        }

        /// <summary>The ground height under a point, near street level; the street
        /// level itself when nothing close is found.</summary>
        public static float Ground(Vector3 at, float street)
        {
            // The ray starts 3 m above street level and runs 5 m, reaching 2 m below it. Only the
            // first hit counts: an awning 2.5 m up is hit, rejected by the 1.5 m limit, and street
            // level is returned.
            if (Physics.Raycast(new Vector3(at.x, street + 3f, at.z), Vector3.down,
                                out var hit, 5f, ~0, QueryTriggerInteraction.Ignore)
                && Mathf.Abs(hit.point.y - street) < 1.5f)
                return hit.point.y;
            return street;
        }

        /// <summary>Where a spot's feet belong: the first floor found stepping
        /// along the street around it, else the ground under the spot.</summary>
        public static Vector3 StandingSpot(Vector3 spot, Vector3 along, float street)
        {
            // The steps alternate sides at growing distances, up to 2.3 m either way along the
            // street, before giving up on a floor.
            foreach (float step in new[] { 0f, 0.5f, -0.5f, 1.0f, -1.0f, 1.6f, -1.6f, 2.3f, -2.3f })
            {
                Vector3 p = spot + along * step;
                if (TopIsFloor(p, street, out float topY))
                    return new Vector3(p.x, topY, p.z);
            }
            spot.y = Ground(spot, street);
            return spot;
        }

        /// <summary>Is the top at this XZ a floor a body can stand on: near street
        /// level, the same height on a ring of probes around the spot, and room
        /// for a body there.</summary>
        static bool TopIsFloor(Vector3 p, float street, out float y)
        {
            y = street;
            if (!Physics.Raycast(new Vector3(p.x, street + 3f, p.z), Vector3.down,
                                  out var hit, 5f, ~0, QueryTriggerInteraction.Ignore))
                return false;                     // nothing underneath
            // A tighter tolerance than Ground's 1.5 m: a floor must lie within 0.8 m of street
            // level.
            if (Mathf.Abs(hit.point.y - street) > 0.8f) return false;
            y = hit.point.y;
            foreach (Vector3 n in new[] { Vector3.right, Vector3.left, Vector3.forward, Vector3.back })
            {
                // Each probe starts 0.2 m out and 0.4 m above the top and reaches 0.4 m below it;
                // all four must land within 0.06 m of it.
                Vector3 o = new Vector3(p.x, y + 0.4f, p.z) + n * 0.2f;
                if (!Physics.Raycast(o, Vector3.down, out var h, 0.8f,
                                      ~0, QueryTriggerInteraction.Ignore))
                    return false;                 // an edge or a step down
                if (Mathf.Abs(h.point.y - y) > 0.06f)
                    return false;                 // tilted, or top is a lid's rim
            }
            Vector3 foot = new Vector3(p.x, y, p.z);
            // The capsule spans about 0.15 m to 1.8 m above the feet with a 0.2 m radius. Any
            // non-trigger collider there rejects the spot.
            return !Physics.CheckCapsule(foot + Vector3.up * 0.35f,
                                          foot + Vector3.up * 1.6f, 0.2f,
                                          ~0, QueryTriggerInteraction.Ignore);
        }

        IEnumerator Tumbleweeds(Vector3 fwd, Vector3 right)
        {
            // A tumbleweed rolling across the street once in a while while the
            // two look each other down. Pure ornament: no collider.
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.8f, 2f));
            while (Active)
            {
                if (tumbleweed == null)
                {
                    tumbleweed = Instantiate(tumbleweedPrefab, transform).transform;
                    tumbleweed.name = "Tumbleweed";
                    foreach (var c in tumbleweed.GetComponentsInChildren<Collider>())
                        Destroy(c);
                }
                tumbleweed.gameObject.SetActive(true);

                float along = UnityEngine.Random.Range(0.3f, 0.7f);
                // Random side: it runs across the duel line, from beyond the
                // onlookers on one side to beyond them on the other.
                float side = UnityEngine.Random.value < 0.5f ? 1f : -1f;
                Vector3 on = Vector3.Lerp(markNear.position, markFar.position, along);
                Vector3 dir = (right * side + fwd * UnityEngine.Random.Range(-0.25f, 0.25f)).normalized;
                // At the default offset it starts 6.3 m out on one side and ends 6.3 m out on the
                // other, about 3.5 to 5 s at these speeds.
                float reach = spectatorOffset + 2f;
                Vector3 from = on - dir * reach;
                Vector3 to = on + dir * reach;
                float scale = UnityEngine.Random.Range(0.85f, 1.25f);
                float speed = UnityEngine.Random.Range(2.6f, 3.6f);
                float length = Vector3.Distance(from, to);
                Vector3 axis = Vector3.Cross(Vector3.up, dir);
                var spin = UnityEngine.Random.rotation;
                // Stops mid-roll as soon as the duel is no longer active.
                for (float d = 0f; d < length && Active; d += speed * Time.deltaTime)
                {
                    Vector3 at = Vector3.Lerp(from, to, d / length);
                    // One bounce every π/1.15, about 2.7 m of travel, up to 0.32 m high at scale
                    // 1.
                    float bounce = Mathf.Abs(Mathf.Sin(d * 1.15f)) * 0.32f * scale;
                    at.y = Ground(at, markNear.position.y) + bounce;
                    tumbleweed.localScale = Vector3.one * scale
                        * Mathf.Clamp01(Mathf.Min(d, length - d) / 1.2f);
                    tumbleweed.SetPositionAndRotation(
                        at, Quaternion.AngleAxis(d / (0.31f * scale) * Mathf.Rad2Deg, axis) * spin);
                    yield return null;
                }
                if (tumbleweed != null) tumbleweed.gameObject.SetActive(false);
                yield return new WaitForSeconds(UnityEngine.Random.Range(4f, 9f));
            }
        }

        /// <summary>A shot that left the target alive: the body on the mark
        /// reels.</summary>
        IEnumerator Grazed(CharacterView body)
        {
            yield return new WaitForSeconds(0.45f);
            if (body != null) body.Hit();
        }

        IEnumerator Fall(CharacterView body)
        {
            yield return new WaitForSeconds(0.45f);
            if (body == null) yield break;

            // Rotate about a point on the floor under the body, lifting it a touch.
            Transform t = body.transform;
            Vector3 pivot = t.position - Vector3.up * body.StandingLift;
            Vector3 startPos = t.position;
            Quaternion startRot = t.rotation;
            Vector3 axis = t.right;
            const float Lean = 86f;
            for (float time = 0f; time < 0.7f && body != null; time += Time.deltaTime)
            {
                float k = time / 0.7f;
                // Quadratic in time, so the fall speeds up, reaching 86° at 0.7 s.
                float angle = -Lean * k * k;      // away from the shot
                Quaternion turn = Quaternion.AngleAxis(angle, axis);
                t.SetPositionAndRotation(pivot + turn * (startPos - pivot)
                                         + Vector3.up * 0.12f * k,
                                         turn * startRot);
                yield return null;
            }
        }

        /// <summary>
        /// Film grammar: wide shot first – the two of them, the others on the
        /// street watching – THEN split screen, then the hand, then the eyes.
        /// </summary>
        IEnumerator Intro(CharacterView near, CharacterView far, Vector3 fwd, Vector3 right,
                          Vector3 shotPos, Vector3 shotLook)
        {
            IntroPlaying = true;                  // holds: an arrival waits for this
            Split = 0f;
            StartCoroutine(Bell());
            Vector3 mid = (markNear.position + markFar.position) * 0.5f;

            // 1 – Wide shot from above and behind the far mark, coming down while
            // the blackout lifts.
            {
                Vector3 from = markFar.position + fwd * 9f + right * 2.5f + Vector3.up * 7.5f;
                Vector3 to = markFar.position + fwd * 6.5f + right * 1.8f + Vector3.up * 3.6f;
                // The blackout at the start of the shot; if it is already 0, it is left alone.
                float black = Blackout;
                yield return Shot(2.4f, k =>
                {
                    TableInput.SetStreetShot(Vector3.Lerp(from, to, Smooth(k)),
                                              mid + Vector3.up * 1.2f, 50f);
                    if (black > 0f)
                        Blackout = black * (1f - Smooth(Mathf.Clamp01((k * 2.4f - 0.45f) / 1.3f)));
                });
                Blackout = 0f;
            }

            // The near figure goes on the left and the far one on the right, matching the marks.
            leftCam = FaceCam("Intro_Left", near, -1f, out leftRt);
            rightCam = FaceCam("Intro_Right", far, 1f, out rightRt);
            LeftShot = leftRt;
            RightShot = rightRt;

            // 2 – Split screen, left/right as on the marks.
            yield return Shot(0.4f, k => Split = Smooth(k));
            yield return Shot(2.3f, k =>
            {
                AimFace(leftCam, near, -1f, k);
                AimFace(rightCam, far, 1f, k);
            });
            yield return Shot(0.4f, k => Split = 1f - Smooth(k));
            // Split is pinned to 0 before the textures are dropped, so no half of the screen shows
            // a released texture.
            Split = 0f;
            DropFaceCams();

            // 3 – The near one's hand, close and low, then the far one's eyes.
            yield return Shot(1.2f, k =>
            {
                Vector3 hand = near.PalmPosition;
                Vector3 look = near.transform.forward;
                Vector3 rt = near.transform.right;
                TableInput.SetStreetShot(hand - look * (0.75f - 0.12f * k) + rt * 0.32f + Vector3.up * 0.06f,
                                          hand + look * 3.5f + Vector3.up * 0.45f, 42f);
            });
            yield return Shot(1.1f, k =>
            {
                Vector3 eyes = far.HeadPosition - Vector3.up * 0.06f;
                Vector3 look = far.transform.forward;
                TableInput.SetStreetShot(eyes + look * (0.85f - 0.15f * k) + Vector3.up * 0.02f,
                                          eyes, 22f);
            });

            TableInput.SetStreetShot(shotPos, shotLook, cameraFov);   // away we go
            Hush();                                                   // the game takes the square
            IntroPlaying = false;                                     // pair + crowd stay to the end
        }

        /// <summary>
        /// Smoothstep: 0 → 0, 0.5 → 0.5, 1 → 1, with zero slope at both ends.
        /// </summary>
        static float Smooth(float k) => k * k * (3f - 2f * k);

        IEnumerator Shot(float seconds, System.Action<float> step)
        {
            // The last step always gets exactly 1 even when frames overshoot; a zero-length shot
            // runs only that step, in the same frame.
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                step(Mathf.Clamp01(t / seconds));
                yield return null;
            }
            step(1f);
        }

        IEnumerator Bell()
        {
            // Twelve strokes, while the duel stays staged.
            yield return new WaitForSeconds(0.25f);
            // 0.25 s, then a stroke every 0.58 s: the twelfth falls about 6.6 s in, unless the
            // duel is cleared first.
            for (int i = 0; i < 12 && Active; i++)
            {
                OneShot(towerBell, i == 0 ? 0.9f : 0.7f);   // The samples carry their own volume
                yield return new WaitForSeconds(0.58f);
            }
        }

        /// <summary>A camera of his own with a texture it renders into, for his
        /// half of the split screen.</summary>
        Camera FaceCam(string name, CharacterView who, float side, out RenderTexture rt)
        {
            Camera mainCam = Camera.main;
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var cam = go.AddComponent<Camera>();
            if (mainCam != null) cam.CopyFrom(mainCam);
            cam.fieldOfView = 24f;                 // close on the face
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 700f;
            // One below the main camera, so it renders before the main camera each frame.
            cam.depth = (mainCam != null ? mainCam.depth : 0) - 1;
            // The same URP post-processing as the main camera, only smaller.
            var urpCam = cam.GetUniversalAdditionalCameraData();
            urpCam.renderPostProcessing = true;
            // Three quarters of the screen, no smaller than 256 × 144, e.g. 1920 × 1080 gives 1440
            // × 810, with a 24-bit depth buffer.
            rt = new RenderTexture(Mathf.Max(256, Screen.width * 3 / 4),
                                   Mathf.Max(144, Screen.height * 3 / 4), 24);
            cam.targetTexture = rt;
            AimFace(cam, who, side, 0f);
            return cam;
        }

        /// <summary>His head, half in frame, from in front of him and off to
        /// one side.</summary>
        static void AimFace(Camera cam, CharacterView who, float side, float k)
        {
            if (cam == null || who == null) return;
            Vector3 head = who.HeadPosition - Vector3.up * 0.08f;
            Vector3 look = who.transform.forward;
            Vector3 rt = who.transform.right;
            float distance = 1.35f - 0.2f * k;
            // The camera sits in front of the face, shifted to the side opposite its half of the
            // split screen.
            Vector3 at = head + look * distance + rt * (-side * 0.25f) + Vector3.up * 0.03f;
            Vector3 toward = head - at;
            Vector3 sideways = Vector3.Cross(Vector3.up, toward).normalized;
            // Half the frame's width at the face distance. At 1.35 m and 24° that is about 0.29 m
            // times the aspect; the aim moves 45% of it sideways.
            float half = distance * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * cam.aspect;
            Vector3 aim = head - sideways * side * half * 0.45f;   // the face off to one side
            cam.transform.SetPositionAndRotation(at, Quaternion.LookRotation(aim - at, Vector3.up));
        }

        void DropFaceCams()
        {
            LeftShot = null;
            RightShot = null;
            if (leftCam != null) Destroy(leftCam.gameObject);
            if (rightCam != null) Destroy(rightCam.gameObject);
            // Release frees the GPU surface at once, before the object itself is destroyed.
            if (leftRt != null) { leftRt.Release(); Destroy(leftRt); }
            if (rightRt != null) { rightRt.Release(); Destroy(rightRt); }
            leftCam = rightCam = null;
            leftRt = rightRt = null;
        }

        IEnumerator CrowdReacts(CharacterView fallen)
        {
            yield return new WaitForSeconds(0.5f);
            OneShot(crowdGasp, 0.9f);         // The samples carry their own volume
            MusicDuck = 1f;

            foreach (var c in crowd)
            {
                // Destroyed onlookers are skipped, and the fallen one may already be gone.
                if (c == null || fallen == null) continue;
                c.LookAt(fallen.transform.position + Vector3.up * 0.3f);
                c.Hit();
                yield return new WaitForSeconds(UnityEngine.Random.Range(0.04f, 0.14f));
            }
            yield return new WaitForSeconds(0.8f);
            crowdTarget = 1f;                 // the murmur comes back
        }

        public void Clear()
        {
            // Resets every static the presentation reads, so Holding is false after any end.
            IntroPlaying = false;                 // EVERY end of the thing – no stuck hold
            GoingOut = false;
            Blackout = 0f;
            Split = 0f;
            DropFaceCams();
            crowdTarget = 0f;

            foreach (var b in figures.Values)
                if (b != null) Destroy(b.gameObject);
            figures.Clear();

            foreach (var c in crowd)
                if (c != null) Destroy(c.gameObject);
            crowd.Clear();

            if (tumbleweed != null) { Destroy(tumbleweed.gameObject); tumbleweed = null; }

            // Stops the walk-out, intro, bell, tumbleweed, fall and crowd coroutines alike.
            StopAllCoroutines();
            TableInput.ClearStreetShot();
        }
    }
}
