/*
 * Runs the idle animation of a saloon scene. Start spawns a character body at each configured
 * seat, collects named lights to flicker and builds a dust particle system. Update then adjusts
 * flame intensity, runs each guest's behaviour through Live and, once per unscaled second,
 * re-dresses any guest wearing a character a player is using. Live hands the barkeep to Stroll
 * while walking and otherwise handles wiping. Table and stool guests glance around and start the
 * Sip coroutine, which the Sipping flag keeps to one at a time. Controller events make every guest
 * turn toward the game table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.Rendering;
using Random = UnityEngine.Random;

namespace QuaviVex.Presentation
{
    /// <summary>Idle life in the saloon. Regulars sit at the tables and at the bar: they look around, nod to a
    /// neighbour and now and then lift their mug for a sip. The pianist plays with both hands on the keys and
    /// glances at the room. The barkeep wipes the counter with a rag and strolls along it. Candle and lamp lights
    /// flicker, and dust drifts under the chandelier. When something happens at the game table, everyone turns
    /// toward it. Guests never wear a character that a player is using.</summary>
    public class SaloonLife : MonoBehaviour
    {
        /// <summary>
        /// Source of game events, subscribed in OnEnable and OnDisable; its Session.View also
        /// supplies the players' characters that guests must avoid.
        /// </summary>
        [SerializeField] private GameController controller;
        [SerializeField] private CharacterRoster roster;
        [SerializeField] private GameObject mugPrefab;
        [SerializeField] private Transform gameTable;
        /// <summary>Chairs where guests sit (they face the way the chair faces).</summary>
        [Tooltip("Chairs where guests sit (they face the way the chair faces).")]
        [SerializeField] private Transform[] guestChairs = System.Array.Empty<Transform>();
        /// <summary>The black market peddler's chair (a guest like the others, always the same face).</summary>
        [Tooltip("The black market peddler's chair (a guest like the others, always the same face).")]
        [SerializeField] private Transform peddlerSeat;
        /// <summary>
        /// Preferred id for the peddler seat; SeatGuest falls back to a random character when it is
        /// already used or belongs to a player.
        /// </summary>
        [SerializeField] private string peddlerCharacter = "pemberton";
        [SerializeField] private Transform pianoSeat;
        [SerializeField] private Transform pianoKeys;
        [SerializeField] private Light chandelierSpot;
        [SerializeField] private Material dustMaterial;
        /// <summary>Stools at the counter (guests face the counter).</summary>
        [Header("Bar")]
        [Tooltip("Stools at the counter (guests face the counter).")]
        [SerializeField] private Transform[] barStools = System.Array.Empty<Transform>();
        /// <summary>Where the barkeep stands behind the counter, facing the room.</summary>
        [Tooltip("Where the barkeep stands behind the counter, facing the room.")]
        [SerializeField] private Transform barkeepSpot;
        /// <summary>Top of the bar counter (measured on the saloon mesh: 1.10 m; at 1.16 the rag floated).</summary>
        [Tooltip("Top of the bar counter (measured on the saloon mesh: 1.10 m; at 1.16 the rag floated).")]
        [SerializeField] private float counterHeight = 1.1f;
        /// <summary>
        /// Height added to bodies on stools; barkeepLift is added the same way and later subtracted
        /// in Live to find the barkeep's feet.
        /// </summary>
        [SerializeField] private float stoolLift = 0.3f;
        [SerializeField] private float barkeepLift = 0.4f;
        /// <summary>How far the barkeep strolls along the counter either side of the spot (m; 0 = stays put).</summary>
        [Tooltip("How far the barkeep strolls along the counter either side of the spot (m; 0 = stays put).")]
        [SerializeField] private float barkeepWalk = 0.9f;
        /// <summary>
        /// Metres per second along the counter, applied through MoveTowards in Stroll.
        /// </summary>
        [SerializeField] private float barkeepWalkSpeed = 0.75f;
        private const float WipeReach = 0.6f;    // how far in front of the counter spot the rag is wiped (m)
        private const float RagLift = 0.006f;    // just above the counter top
        /// <summary>Untextured lit material (tinted for the bar rag).</summary>
        [Tooltip("Untextured lit material (tinted for the bar rag).")]
        [SerializeField] private Material plainMaterial;

        /// <summary>Scale on the brightness of every animated flame (1 = the fixtures' own brightness).</summary>
        public static float FlameScale = 1f;

        /// <summary>
        /// Guests in seating order; both the donor search and RandomMate walk this list.
        /// </summary>
        private readonly List<Guest> guests = new List<Guest>();
        /// <summary>
        /// Each flame keeps its starting intensity, a random Perlin offset so lights do not flicker
        /// in step, and its flicker depth as a fraction of that intensity.
        /// </summary>
        private readonly List<(Light light, float baseIntensity, float seed, float amount)> flames =
            new List<(Light light, float baseIntensity, float seed, float amount)>();
        /// <summary>
        /// Starts in the past so no flame is dimmed until Snuff is called.
        /// </summary>
        private float snuffUntil = -10f;
        /// <summary>
        /// Compared with unscaled time; its initial zero makes the first Update run the roster
        /// check at once.
        /// </summary>
        private float nextRosterCheck;
        /// <summary>
        /// Created on first use and shared by every rag.
        /// </summary>
        private Material ragMaterial;

        private enum Kind { Table, Pianist, Stool, Barkeep }

        /// <summary>
        /// Per-seat state; the barkeep-only fields run from Home to Walking, and Body stays null
        /// when the roster has no usable prefab.
        /// </summary>
        private sealed class Guest
        {
            /// <summary>
            /// Set by Dress even if no body is created, and cleared when the guest's character is
            /// handed to the peddler.
            /// </summary>
            public string CharacterId;
            public Kind Kind;
            public Transform Chair;
            public CharacterView Body;
            public Transform Mug;
            public Transform Rag;
            /// <summary>
            /// World position the mug returns to after each sip.
            /// </summary>
            public Vector3 MugRest;
            /// <summary>
            /// Time of the next glance; for the barkeep it also times the walk decision and the
            /// wipe toggle.
            /// </summary>
            public float NextLook;
            public float NextSip;
            public bool Sipping;
            public bool Wiping;
            /// <summary>
            /// Barkeep's standing point including barkeepLift; Stroll moves the body to Home plus
            /// Right times Along.
            /// </summary>
            public Vector3 Home;
            public Vector3 Fwd;
            public Vector3 Right;
            /// <summary>
            /// Current sideways offset from Home in metres; WalkTo is the target offset.
            /// </summary>
            public float Along;
            public float WalkTo;
            /// <summary>
            /// Distance walked so far, used as the phase of the step bob and arm swing.
            /// </summary>
            public float Stride;
            public bool Walking;
            public bool Pianist => Kind == Kind.Pianist;
        }

        /// <summary>
        /// A point 0.9 m above the game table, or above the world origin if no table is set.
        /// </summary>
        private Vector3 TableFocus => (gameTable != null ? gameTable.position : Vector3.zero) + Vector3.up * 0.9f;

        /// <summary>
        /// Paired with OnDisable so the handler is not left attached to the controller.
        /// </summary>
        private void OnEnable()
        {
            if (controller != null) controller.EventsReceived += OnEvents;
        }

        private void OnDisable()
        {
            if (controller != null) controller.EventsReceived -= OnEvents;
        }

        /// <summary>
        /// FlameScale is static and outlives the scene, so it is reset here. The barkeep and
        /// peddler are seated first so their preferred ids are claimed before any random picks;
        /// stools, chairs and the pianist follow.
        /// </summary>
        private void Start()
        {
            FlameScale = 1f;
            CollectFlames();
            BuildDust();
            var used = new HashSet<string>();
            if (barkeepSpot != null) SeatGuest(barkeepSpot, Kind.Barkeep, used, "belle");
            if (peddlerSeat != null) SeatGuest(peddlerSeat, Kind.Table, used, peddlerCharacter);
            foreach (var stool in barStools)
                if (stool != null) SeatGuest(stool, Kind.Stool, used);
            foreach (var chair in guestChairs)
                if (chair != null) SeatGuest(chair, Kind.Table, used);
            if (pianoSeat != null) SeatGuest(pianoSeat, Kind.Pianist, used);
        }

        private void CollectFlames()
        {
            // Only lights active when Start runs are collected. Names are matched
            // case-sensitively, so any light whose name begins with "Bar" counts as a flame.
            foreach (var light in FindObjectsByType<Light>(FindObjectsInactive.Exclude))
            {
                string name = light.name;
                bool isFlame = name.Contains("Candle") || name.Contains("Sconce") || name.Contains("Lantern")
                               || name.StartsWith("Bar") || name.StartsWith("Chandelier");
                if (!isFlame || light.type == LightType.Directional) continue;
                // Flicker depth: 0.06 for chandelier lights, 0.18 for candles, 0.11 for the rest.
                // The chandelier check comes first, so a chandelier light with "Candle" in its
                // name gets 0.06.
                float amount = name.StartsWith("Chandelier") ? 0.06f : name.Contains("Candle") ? 0.18f : 0.11f;
                flames.Add((light, light.intensity, Random.value * 100f, amount));
            }
        }

        /// <summary>Dims the candle flames for the given number of seconds, as if a draught blew through.</summary>
        public void Snuff(float seconds = 1.6f) => snuffUntil = Time.time + seconds;

        /// <summary>Whether this light is a flame this room animates.</summary>
        public bool Flickers(Light l) { foreach (var f in flames) if (f.light == l) return true; return false; }

        private void Update()
        {
            float t = Time.time;
            // Dim factor: 0.08 while more than half a second remains, then rising back to 1. With
            // 0.25 s left, Clamp01 gives 0.5 and Lerp(1, 0.08, 0.5) gives 0.54.
            float snuff = t < snuffUntil ? Mathf.Lerp(1f, 0.08f, Mathf.Clamp01((snuffUntil - t) / 0.5f)) : 1f;
            foreach (var flame in flames)
            {
                if (flame.light == null) continue;
                // Blends a slow and a fast Perlin sample, weighted 0.65 and 0.35. Noise near 0.5
                // gives the base intensity; for a candle (amount 0.18) the multiplier runs from
                // about 0.82 to 1.18.
                float noise = Mathf.PerlinNoise(t * 1.3f, flame.seed) * 0.65f
                              + Mathf.PerlinNoise(t * 9f, flame.seed + 7f) * 0.35f;
                float dim = flame.amount > 0.15f ? snuff : 1f;
                flame.light.intensity = flame.baseIntensity * (1f - flame.amount + noise * flame.amount * 2f) * FlameScale * dim;
            }
            foreach (var guest in guests) Live(guest, t);
            // Unscaled time keeps the roster check running while the game's time scale is zero.
            if (Time.unscaledTime >= nextRosterCheck)
            {
                nextRosterCheck = Time.unscaledTime + 1f;
                AvoidPlayersCharacters();
            }
        }

        /// <summary>
        /// Spawns dust 1 m below the chandelier light in a 2.6 by 1.6 by 2.6 m box; nothing is
        /// created unless both the light and the material are set.
        /// </summary>
        private void BuildDust()
        {
            if (chandelierSpot == null || dustMaterial == null) return;
            var go = new GameObject("DustMotes");
            go.transform.SetParent(transform, false);
            go.transform.position = chandelierSpot.transform.position + Vector3.down * 1f;
            var ps = go.AddComponent<ParticleSystem>();
            // A newly added particle system starts playing, so it is stopped and cleared first;
            // settings are applied before the first emission.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 10f);
            main.startSpeed = 0.02f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.005f, 0.012f);
            main.startColor = new Color(1f, 0.82f, 0.55f, 0.3f);
            // At 22 particles per second living up to 10 s, about 220 can be alive at once, which
            // matches this cap.
            main.maxParticles = 220;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // A slightly negative gravity makes motes drift upward very slowly.
            main.gravityModifier = -0.002f;

            var emission = ps.emission;
            emission.rateOverTime = 22f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(2.6f, 1.6f, 2.6f);

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.05f;
            noise.frequency = 0.25f;
            noise.scrollSpeed = 0.1f;

            var fade = ps.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            // Alpha fades in over the first quarter of a mote's life and out over the last
            // quarter, so motes do not pop in or out.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f),
                    new GradientAlphaKey(1f, 0.75f), new GradientAlphaKey(0f, 1f)
                });
            fade.color = gradient;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = dustMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ps.Play();
        }

        /// <summary>
        /// The preferred id is taken only if it is unused and not a player's; otherwise a random
        /// free one is picked, avoiding players' characters only during a game. Nothing is seated
        /// if no id is found or no roster is set.
        /// </summary>
        private void SeatGuest(Transform chair, Kind kind, HashSet<string> used, string preferred = null)
        {
            string id = preferred != null && !used.Contains(preferred) && !PlayersCharacters().Contains(preferred)
                ? preferred
                : PickCharacter(used, InGame());
            if (id == null || roster == null) return;
            used.Add(id);
            var guest = new Guest { Chair = chair, Kind = kind };
            Dress(guest, id);
            guests.Add(guest);
        }

        /// <summary>
        /// Each body slot is left empty with 50% chance; otherwise a random item that needs no
        /// achievement is picked. The result may be an empty loadout.
        /// </summary>
        private static Loadout RandomLook()
        {
            var look = new Loadout();
            foreach (var slot in Cosmetics.BodySlots)
            {
                if (Random.value < 0.5f) continue;
                var free = new List<CosmeticItem>();
                foreach (var item in Cosmetics.InSlot(slot))
                    if (item.Achievement == null) free.Add(item);
                if (free.Count > 0) look[slot] = free[Random.Range(0, free.Count)].Id;
            }
            return look;
        }

        /// <summary>
        /// Destroys any earlier body, mug and rag so a guest can be re-dressed with a new
        /// character. The guest keeps no body if the roster has no prefab or returns the
        /// silhouette.
        /// </summary>
        private void Dress(Guest g, string id)
        {
            if (g.Body != null) Destroy(g.Body.gameObject);
            if (g.Mug != null) Destroy(g.Mug.gameObject);
            if (g.Rag != null) Destroy(g.Rag.gameObject);
            g.CharacterId = id;

            var prefab = roster.Get(id);
            if (prefab == null || prefab == roster.Silhouette) return;
            var body = Instantiate(prefab, transform);
            body.name = "Guest_" + id;
            // The pianist faces the keys; every other guest takes the chair's rotation.
            var facing = g.Pianist ? Quaternion.LookRotation(PianoForward(g.Chair), Vector3.up) : g.Chair.rotation;
            // Sets the body back along its facing, 0.12 m for the pianist and 0.03 m for others,
            // and raises stool and barkeep bodies by their lift.
            float back = g.Kind == Kind.Pianist ? -0.12f : -0.03f;
            float lift = g.Kind == Kind.Stool ? stoolLift : g.Kind == Kind.Barkeep ? barkeepLift : 0f;
            body.transform.SetPositionAndRotation(g.Chair.position + facing * new Vector3(0f, 0f, back) + Vector3.up * lift, facing);
            // Colliders are removed so spawned bodies do not block anything in the room.
            foreach (var col in body.GetComponentsInChildren<Collider>()) Destroy(col);
            // The barkeep and the peddler keep the prefab's look; everyone else gets random
            // cosmetics.
            if (g.Kind != Kind.Barkeep && g.Chair != peddlerSeat)
                CharacterLook.On(body).Apply(RandomLook(), 999);

            g.Body = body.GetComponent<CharacterView>();
            // Without a CharacterView there is no mug, rag or animation, and Live skips this
            // guest.
            if (g.Body == null) return;
            g.Body.SetHoldingCards(false);
            bool atCounter = g.Kind == Kind.Stool || g.Kind == Kind.Barkeep;
            float restReach = g.Kind == Kind.Stool ? 0.6f : 0.56f;
            // Counter guests rest their hands just above the counter top, stool guests reaching
            // slightly further than the barkeep.
            if (atCounter) g.Body.SetRestSurface(counterHeight + 0.02f, restReach);
            if (g.Kind == Kind.Stool) g.Body.SetFootRest(-0.05f);
            // Random start times keep guests from glancing or sipping in unison.
            g.NextLook = Time.time + Random.Range(0.5f, 3f);
            g.NextSip = Time.time + Random.Range(4f, 12f);

            // Horizontal facing; Cross(up, fwd) gives the guest's right-hand side.
            var fwd = Vector3.ProjectOnPlane(facing * Vector3.forward, Vector3.up).normalized;
            var right = Vector3.Cross(Vector3.up, fwd);

            if ((g.Kind == Kind.Table || g.Kind == Kind.Stool) && mugPrefab != null)
            {
                // Stool mugs sit on the counter 0.55 m ahead; table mugs sit 0.77 m up and 0.42 m
                // ahead, both 0.33 m to the right.
                float mugHeight = g.Kind == Kind.Stool ? counterHeight + 0.01f : 0.77f;
                g.MugRest = g.Chair.position + fwd * (g.Kind == Kind.Stool ? 0.55f : 0.42f) + right * 0.33f + Vector3.up * mugHeight;
                g.Mug = Instantiate(mugPrefab, transform).transform;
                g.Mug.name = "GuestMug";
                g.Mug.localScale = Vector3.one * 0.9f;
                g.Mug.SetPositionAndRotation(g.MugRest, Quaternion.LookRotation(fwd, Vector3.up));
                foreach (var col in g.Mug.GetComponentsInChildren<Collider>()) Destroy(col);
            }

            if (g.Kind == Kind.Barkeep)
            {
                // Home is taken after the lift is applied, so the walking position keeps the
                // barkeep at the same height.
                g.Home = body.transform.position;
                g.Fwd = fwd;
                g.Right = right;
                g.Along = g.WalkTo = 0f;
                g.Walking = false;

                var rag = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Destroy(rag.GetComponent<Collider>());
                rag.name = "BarRag";
                rag.transform.SetParent(transform, false);
                rag.transform.localScale = new Vector3(0.14f, 0.012f, 0.09f);
                var ragRenderer = rag.GetComponent<Renderer>();
                if (ragMaterial == null)
                {
                    // The material is copied so the tint does not change the source material, and
                    // the tint is set only if the shader has a _BaseColor property.
                    ragMaterial = new Material(plainMaterial != null ? plainMaterial : ragRenderer.sharedMaterial);
                    if (ragMaterial.HasProperty("_BaseColor"))
                        ragMaterial.SetColor("_BaseColor", new Color(0.86f, 0.83f, 0.74f));
                }
                ragRenderer.sharedMaterial = ragMaterial;
                g.Rag = rag.transform;
                // The rag starts flat on the counter, WipeReach ahead of the spot and 0.15 m to
                // the right.
                g.Rag.SetPositionAndRotation(
                    g.Chair.position + fwd * WipeReach + right * 0.15f + Vector3.up * (counterHeight + RagLift),
                    Quaternion.LookRotation(fwd));
            }
        }

        /// <summary>
        /// Returns the flat direction from the seat to the keys, falling back to the seat's forward
        /// when no keys are set or they are within 1 cm horizontally.
        /// </summary>
        private Vector3 PianoForward(Transform seat)
        {
            if (pianoKeys == null) return seat.forward;
            var toKeys = pianoKeys.position - seat.position;
            toKeys.y = 0f;
            return toKeys.sqrMagnitude > 0.0001f ? toKeys.normalized : seat.forward;
        }

        private bool InGame() => controller != null && controller.Session?.View != null;

        /// <summary>
        /// Gathers the profile's character, each player's character and every character in the
        /// local player's offer, so guests also avoid characters a player might still pick.
        /// </summary>
        private HashSet<string> PlayersCharacters()
        {
            var ids = new HashSet<string>();
            var profile = ProfileStage.Current;
            if (profile != null && profile.CharacterId != null) ids.Add(profile.CharacterId);
            var view = controller != null ? controller.Session?.View : null;
            if (view == null) return ids;
            foreach (var player in view.Players)
                if (player.Character != null) ids.Add(player.Character.Id);
            if (view.OwnOffer != null)
                foreach (var offered in view.OwnOffer) ids.Add(offered.Id);
            return ids;
        }

        /// <summary>
        /// Picks uniformly among catalog characters not in taken and, when asked, not a player's;
        /// returns null when nothing is left.
        /// </summary>
        private string PickCharacter(HashSet<string> taken, bool avoidPlayers)
        {
            var avoid = avoidPlayers ? PlayersCharacters() : new HashSet<string>();
            var free = new List<string>();
            foreach (var def in CharacterCatalog.Default)
                if (!taken.Contains(def.Id) && !avoid.Contains(def.Id)) free.Add(def.Id);
            return free.Count > 0 ? free[Random.Range(0, free.Count)] : null;
        }

        /// <summary>
        /// For each guest wearing a player's character, picks a replacement that is neither worn
        /// nor a player's. A hidden guest keeps its id, so later checks try again and re-dress it
        /// once a character becomes free.
        /// </summary>
        private void AvoidPlayersCharacters()
        {
            var playing = PlayersCharacters();
            if (playing.Count == 0) return;
            var worn = new HashSet<string>();
            foreach (var guest in guests)
                if (guest.CharacterId != null) worn.Add(guest.CharacterId);

            foreach (var g in guests)
            {
                if (g.CharacterId == null || !playing.Contains(g.CharacterId)) continue;
                worn.Remove(g.CharacterId);
                string replacement = PickCharacter(worn, true);
                // The peddler seat stays filled if possible: its character comes from a visible
                // table guest, who is hidden and loses its id so later checks pass over it.
                if (replacement == null && g.Chair == peddlerSeat)
                {
                    var donor = guests.Find(x => x != g && x.Kind == Kind.Table && x.Chair != peddlerSeat
                                                 && x.CharacterId != null && !playing.Contains(x.CharacterId)
                                                 && x.Body != null && x.Body.gameObject.activeSelf);
                    if (donor != null)
                    {
                        replacement = donor.CharacterId;
                        donor.Body.gameObject.SetActive(false);
                        donor.CharacterId = null;
                    }
                }
                if (replacement == null)
                {
                    if (g.Body != null) g.Body.gameObject.SetActive(false);
                }
                else
                {
                    worn.Add(replacement);
                    Dress(g, replacement);
                }
            }
        }

        /// <summary>
        /// The pianist and barkeep have their own branches that return early; table and stool
        /// guests use the shared glance and sip logic below.
        /// </summary>
        private void Live(Guest g, float t)
        {
            var body = g.Body;
            if (body == null || !body.gameObject.activeInHierarchy) return;

            if (g.Pianist)
            {
                var fwd = Vector3.ProjectOnPlane(body.transform.forward, Vector3.up).normalized;
                var right = Vector3.Cross(Vector3.up, fwd);
                var keys = pianoKeys != null ? pianoKeys.position : body.transform.position + fwd * 0.5f + Vector3.up * 0.8f;
                // Hands sweep 0 to 0.24 m to the right of the keys at 2.3 rad/s while bouncing up
                // to 3 cm at 9 rad/s.
                body.ArmTarget = keys + right * (0.12f + Mathf.Sin(t * 2.3f) * 0.12f) + Vector3.up * Mathf.Abs(Mathf.Sin(t * 9f)) * 0.03f;
                body.ArmWeight = 1f;
                if (t >= g.NextLook)
                {
                    g.NextLook = t + Random.Range(2.5f, 6f);
                    // Every 2.5 to 6 s the pianist looks at the table 35% of the time, otherwise
                    // at the keys, and nods half the time.
                    if (Random.value < 0.35f) body.LookAt(TableFocus);
                    else body.LookAt(keys);
                    if (Random.value < 0.5f) body.Nod();
                }
                return;
            }

            if (g.Kind == Kind.Barkeep)
            {
                // While walking, Stroll moves the body and returns true, so the wiping logic is
                // skipped for that frame.
                if (Stroll(g, body, t)) return;
                var fwd = g.Fwd;
                var right = g.Right;

                // Each time a glance is due there is a 30% chance to start a walk to a random
                // point within barkeepWalk; targets closer than 0.35 m fall through to the wipe
                // toggle.
                if (t >= g.NextLook && barkeepWalk > 0.05f && Random.value < 0.3f)
                {
                    float target = Random.Range(-barkeepWalk, barkeepWalk);
                    if (Mathf.Abs(target - g.Along) > 0.35f)
                    {
                        g.WalkTo = target;
                        g.Walking = true;
                        g.Wiping = false;
                        // Looks 2 m to the side the barkeep is about to walk, at head height.
                        body.LookAt(body.transform.position + g.Right * Mathf.Sign(target - g.Along) * 2f + Vector3.up * 1.4f);
                        return;
                    }
                }
                if (t >= g.NextLook)
                {
                    // Alternates wiping (4 to 8 s) and resting (2.5 to 5 s); at rest the barkeep
                    // looks at the main camera 60% of the time, else at the table.
                    g.Wiping = !g.Wiping;
                    g.NextLook = t + (g.Wiping ? Random.Range(4f, 8f) : Random.Range(2.5f, 5f));
                    if (g.Wiping)
                        body.LookAt(body.transform.position + fwd * 0.5f + Vector3.up * counterHeight);
                    else if (Random.value < 0.6f)
                        body.LookAt(Camera.main != null ? Camera.main.transform.position : TableFocus);
                    else
                        body.LookAt(TableFocus);
                }

                var feet = body.transform.position - Vector3.up * barkeepLift;
                var shoulder = body.ShoulderPosition;
                float top = counterHeight + 0.018f;
                float reach = body.ArmLength * 0.95f;
                // Finds how far the hand can reach across the counter. With reach 0.6 m and a 0.36
                // m drop, Pythagoras gives 0.48 m. The hand goes WipeReach in front of the feet,
                // capped at 85% of that; with the shoulder 0.1 m ahead that is min(0.5, 0.408) =
                // 0.408 m.
                float drop = Mathf.Max(0f, shoulder.y - top);
                float across = drop < reach ? Mathf.Sqrt(reach * reach - drop * drop) : 0f;
                float ahead = Vector3.Dot(shoulder - feet, fwd);
                float forward = Mathf.Min(WipeReach - ahead, across * 0.85f);
                var centre = new Vector3(shoulder.x, top, shoulder.z) + fwd * forward - right * 0.04f;
                // Traces an ellipse 8 cm to each side and 3.5 cm forward and back at 2.4 rad/s.
                var circle = right * (Mathf.Cos(t * 2.4f) * 0.08f) + fwd * Mathf.Sin(t * 2.4f) * 0.035f;
                // The arm eases in or out over half a second when wiping starts or stops.
                body.ArmWeight = Mathf.MoveTowards(body.ArmWeight, g.Wiping ? 1f : 0f, Time.deltaTime * 2f);
                body.ArmTarget = centre + circle;

                // While the arm is mostly engaged the rag follows the palm but never drops below
                // the counter surface.
                if (g.Rag != null && body.ArmWeight > 0.5f)
                {
                    var palm = body.PalmPosition;
                    g.Rag.SetPositionAndRotation(new Vector3(palm.x, Mathf.Max(counterHeight + RagLift, palm.y - 0.02f), palm.z),
                        Quaternion.LookRotation(fwd));
                    return;
                }
                // As the arm lets go, the rag is laid on the counter if the palm is within 5 cm
                // below to 12 cm above the top; otherwise it hangs from the hand, turned on its
                // side.
                if (g.Rag != null)
                {
                    var palm = body.PalmPosition;
                    if (palm.y > counterHeight - 0.05f && palm.y < counterHeight + 0.12f)
                    {
                        g.Rag.position = new Vector3(palm.x, counterHeight + RagLift, palm.z);
                        LayRagDown(g);
                        return;
                    }
                    g.Rag.SetPositionAndRotation(palm - Vector3.up * 0.06f,
                        Quaternion.LookRotation(fwd, Vector3.up) * Quaternion.Euler(0f, 0f, 90f));
                }
                return;
            }

            // Glances are skipped during a sip. With a mate, 45% look at it, 30% at the table and
            // the rest straight ahead; with no mate every roll under 0.75 looks at the table.
            if (t >= g.NextLook && !g.Sipping)
            {
                g.NextLook = t + Random.Range(2.5f, 7f);
                float roll = Random.value;
                var mate = RandomMate(g);
                if (roll < 0.45f && mate != null)
                {
                    body.LookAt(mate.Body.HeadPosition);
                    if (Random.value < 0.4f) body.Nod();
                }
                else if (roll < 0.75f)
                {
                    body.LookAt(TableFocus);
                }
                else
                {
                    body.LookAhead();
                }
            }
            // The coroutine sets Sipping before its first yield, so the next frame cannot start a
            // second sip.
            if (t >= g.NextSip && !g.Sipping && g.Mug != null)
                StartCoroutine(Sip(g));
        }

        /// <summary>
        /// Keeps the set-down rag at least 0.56 m in front of Home, flat on the counter.
        /// </summary>
        private void LayRagDown(Guest g)
        {
            var pos = g.Rag.position;
            float ahead = Vector3.Dot(pos - g.Home, g.Fwd);
            if (ahead < 0.56f) pos += g.Fwd * (0.56f - ahead);
            pos.y = counterHeight + RagLift;
            g.Rag.SetPositionAndRotation(pos, Quaternion.LookRotation(g.Fwd, Vector3.up));
        }

        /// <summary>
        /// While idle the barkeep turns back to face the room at 120 degrees per second and relaxes
        /// the hanging and swinging arms, returning false. While walking it returns true.
        /// </summary>
        private bool Stroll(Guest g, CharacterView body, float t)
        {
            var front = Quaternion.LookRotation(g.Fwd, Vector3.up);
            if (!g.Walking)
            {
                body.transform.rotation = Quaternion.RotateTowards(body.transform.rotation, front, 120f * Time.deltaTime);
                body.HangArms = Mathf.MoveTowards(body.HangArms, 0f, Time.deltaTime * 2.5f);
                body.ArmSwing = Mathf.MoveTowards(body.ArmSwing, 0f, Time.deltaTime * 3f);
                return false;
            }

            float before = g.Along;
            g.Along = Mathf.MoveTowards(g.Along, g.WalkTo, barkeepWalkSpeed * Time.deltaTime);
            g.Stride += Mathf.Abs(g.Along - before);
            float direction = Mathf.Sign(g.WalkTo - before);
            // The step bob peaks at 2.2 cm once every 0.62 m of stride.
            float bob = Mathf.Abs(Mathf.Sin(g.Stride / 0.62f * Mathf.PI)) * 0.022f;
            body.transform.position = g.Home + g.Right * g.Along + Vector3.up * bob;
            // The body turns 40 degrees toward the direction of travel.
            var heading = Quaternion.LookRotation(Quaternion.AngleAxis(direction * 40f, Vector3.up) * g.Fwd, Vector3.up);
            body.transform.rotation = Quaternion.RotateTowards(body.transform.rotation, heading, 160f * Time.deltaTime);
            body.ArmWeight = Mathf.MoveTowards(body.ArmWeight, 0f, Time.deltaTime * 3f);
            body.HangArms = Mathf.MoveTowards(body.HangArms, 1f, Time.deltaTime * 3f);
            body.ArmSwing = Mathf.Sin(g.Stride / 0.62f * Mathf.PI) * Mathf.Min(1f, body.HangArms);

            var palm = body.PalmPosition;
            if (g.Rag != null)
                g.Rag.SetPositionAndRotation(palm - Vector3.up * 0.06f,
                    Quaternion.LookRotation(g.Fwd, Vector3.up) * Quaternion.Euler(0f, 0f, 90f));

            // On arrival the bob is removed, walking stops and the next glance is set 1.5 to 3.5 s
            // ahead.
            if (Mathf.Abs(g.Along - g.WalkTo) < 0.001f)
            {
                g.Walking = false;
                body.transform.position = g.Home + g.Right * g.Along;
                g.NextLook = t + Random.Range(1.5f, 3.5f);
                if (Random.value < 0.5f) body.LookAt(TableFocus);
                else body.LookAhead();
            }
            return true;
        }

        /// <summary>
        /// Considers guests with bodies whose chairs lie within 2.6 m, excluding the pianist. Each
        /// closer candidate is kept with 80% chance, so the nearest is likely but not certain;
        /// returns null if none qualify.
        /// </summary>
        private Guest RandomMate(Guest g)
        {
            Guest best = null;
            float bestDistance = 2.6f;
            foreach (var other in guests)
            {
                if (other == g || other.Body == null || other.Pianist) continue;
                float distance = Vector3.Distance(other.Chair.position, g.Chair.position);
                if (distance < bestDistance && Random.value < 0.8f)
                {
                    best = other;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// A sip has four phases: reach for the mug over 0.5 s, lift and drink for 1.6 s, lower
        /// over 0.6 s, then release the arm over 0.4 s. Each phase ends early if the body is
        /// destroyed.
        /// </summary>
        private IEnumerator Sip(Guest g)
        {
            g.Sipping = true;
            var body = g.Body;
            // The hand grips 7.5 cm to the body's right of the mug, and this offset is undone when
            // placing the mug in hand.
            var side = body != null ? body.transform.right * 0.075f : Vector3.zero;
            var rest = g.MugRest + side + Vector3.up * 0.05f;

            Vector3 MugInHand() => body.PalmPosition - side - Vector3.up * 0.05f;

            for (float t = 0f; t < 0.5f && body != null; t += Time.deltaTime)
            {
                body.ArmTarget = rest;
                body.ArmWeight = Mathf.SmoothStep(0f, 1f, t / 0.5f);
                yield return null;
            }
            for (float t = 0f; t < 1.6f && body != null; t += Time.deltaTime)
            {
                // The lift takes the first half second; the head tilts back up to 14 degrees
                // between 0.4 and 0.8 s.
                float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.5f));
                var mouth = body.MouthPosition + body.transform.forward * 0.1f - Vector3.up * 0.05f + side;
                body.ArmTarget = Vector3.Lerp(rest, mouth, k);
                body.ArmWeight = 1f;
                body.HeadTilt = Mathf.Clamp01((t - 0.4f) / 0.4f) * 14f;
                g.Mug.position = MugInHand();
                yield return null;
            }
            for (float t = 0f; t < 0.6f && body != null; t += Time.deltaTime)
            {
                float k = Mathf.SmoothStep(0f, 1f, t / 0.6f);
                var mouth = body.MouthPosition + body.transform.forward * 0.1f - Vector3.up * 0.05f + side;
                body.ArmTarget = Vector3.Lerp(mouth, rest, k);
                body.HeadTilt = (1f - k) * 14f;
                // Easing by k squared keeps the mug near the hand early and settles it on its rest
                // at the end.
                g.Mug.position = Vector3.Lerp(MugInHand(), g.MugRest, k * k);
                yield return null;
            }
            // Places the mug exactly on its rest in case the last frame stopped short.
            if (g.Mug != null) g.Mug.position = g.MugRest;
            for (float t = 0f; t < 0.4f && body != null; t += Time.deltaTime)
            {
                body.ArmWeight = 1f - t / 0.4f;
                yield return null;
            }
            if (body != null)
            {
                body.ArmWeight = 0f;
                body.HeadTilt = 0f;
            }
            g.Sipping = false;
            // The next sip comes 8 to 20 s after this one ends.
            g.NextSip = Time.time + Random.Range(8f, 20f);
        }

        /// <summary>
        /// Fired, PlayerEliminated and GameOver events turn every guest with a body toward the
        /// table and delay their next glance. Each guest flinches with 50% chance except on
        /// GameOver. Each matching event in a batch repeats this.
        /// </summary>
        private void OnEvents(IReadOnlyList<GameEvent> events)
        {
            foreach (var ev in events)
            {
                if (ev.Type != GameEventType.Fired && ev.Type != GameEventType.PlayerEliminated && ev.Type != GameEventType.GameOver)
                    continue;
                foreach (var guest in guests)
                {
                    if (guest.Body == null) continue;
                    guest.Body.LookAt(TableFocus);
                    guest.NextLook = Time.time + Random.Range(2.5f, 4.5f);
                    if (ev.Type != GameEventType.GameOver && Random.value < 0.5f) guest.Body.Hit();
                }
            }
        }

        /// <summary>
        /// Does nothing; all setup happens in Start.
        /// </summary>
        public SaloonLife() { }
    }
}
