/*
 * Turns each batch of game events from the controller into short staged scenes at the card table
 * and in the street, such as drawn guns, thrown knives, drinks, explosions, cages, ropes, cylinder
 * spins and parcel deliveries. OnEvents picks a coroutine per event, and Play runs it through Run
 * on a per-player Actor record that holds the prop, grip, aim vectors and pose. LateUpdate then
 * pins each held prop to the body's palm, or to a camera-relative hand for the bodyless local
 * player. Feel makes a second pass over the same batch and keeps shots in flight, so hit puffs,
 * misses, camera punches and knocked hats appear when the round lands rather than when the event
 * arrives. Update keeps table mugs, cracked covers, the blackout and hand grips in step with the
 * table view each frame. Every Wait and Tween is divided by Speed, which comes from the
 * controller's bot delay, and transient effects live under one root whose children also make
 * IsBusy true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// One person, one action at a time.
    ///
    /// Drinking, throwing the knife, swinging the saloon doors, rocking the coach, rolling the keg in:
    /// each is built from the character's own parts. The body supplies position, head, arms and facing;
    /// the local player's own view is the camera rig.
    /// </summary>
    [DefaultExecutionOrder(100)]
    public class ActionDirector : MonoBehaviour
    {
        /// <summary>
        /// When this is null, SpinCylinder builds a stylized drum from primitives instead; when it
        /// is set, children named Round_1 to Round_6 are switched on or off against the lucky
        /// count.
        /// </summary>
        [Tooltip("The fluted revolver cylinder for the luck spin (Prefabs/Miniatures/RevolverCylinder; QuaviVex / Build Revolver Cylinder).")]
        [SerializeField] GameObject cylinderPrefab;

        /// <summary>
        /// Source of the event batches, subscribed in OnEnable, and of BotDelay, which sets Speed
        /// and so the pace of every timed step in this class.
        /// </summary>
        [SerializeField] GameController controller;
        /// <summary>
        /// Supplies the current view, the seat layout, the local player's id and the card views;
        /// most methods here read View without a null check once OnEvents has passed its own check.
        /// </summary>
        [SerializeField] TableView table;
        /// <summary>
        /// Maps seat indices to the seated characters: BodyOf searches it for a player's body, and
        /// Explosion, Stampede and Delivery make each listed character react.
        /// </summary>
        [SerializeField] SeatTarget[] seatTargets;
        /// <summary>
        /// The local player's view: with no body of their own, their gun hand, drink path and knife
        /// landing point are all computed from this camera's transform.
        /// </summary>
        [SerializeField] Camera viewCamera;

        [Header("Props (Synty)")]
        [SerializeField] GameObject revolverPrefab;
        [Tooltip("Item miniatures: a laid-out weapon's model is the gun its owner draws.")]
        [SerializeField] CardPropLibrary weaponLibrary;
        [Tooltip("Bowie Knife thrown at someone (the item's miniature).")]
        [SerializeField] GameObject knifePrefab;
        /// <summary>
        /// Used as is when the thrower has a body; the camera-side hand of the local player gets
        /// 70% of it.
        /// </summary>
        [SerializeField] float knifeScale = 0.35f;
        /// <summary>
        /// Applied after a LookRotation along the flight direction, both while the knife tumbles
        /// and once it sticks, so the model's own axes can be turned to match.
        /// </summary>
        [SerializeField] Vector3 knifeEuler;
        [SerializeField] GameObject bottlePrefab;
        [SerializeField] GameObject mugPrefab;
        [SerializeField] GameObject kegPrefab;
        /// <summary>
        /// Also the base for every runtime-tinted copy: flung bits, rope, gag and the cylinder's
        /// brass, loaded and hammer materials; Bits draws nothing while it is unset.
        /// </summary>
        [SerializeField] Material ironMaterial; // cage bars are cast iron
        [SerializeField] Material fuseMaterial;

        [Header("Sizes")]
        [SerializeField] float revolverScale = 1f;
        [SerializeField] float bottleScale = 0.75f;
        [SerializeField] float mugScale = 0.8f;
        /// <summary>
        /// Also sets the fuse and spark heights in BuildKeg, which sit above a top at 1.17 times
        /// this scale.
        /// </summary>
        [SerializeField] float kegScale = 0.2f;

        [Header("Effects (Synty)")]
        [SerializeField] GameObject muzzleFxPrefab;
        [SerializeField] GameObject fireFxPrefab;
        [SerializeField] GameObject smokeFxPrefab;

        [Header("Street")]
        [SerializeField] GameObject sackPrefab;
        [SerializeField] GameObject chestPrefab;
        [SerializeField] GameObject dustFxPrefab;
        [SerializeField] Transform stagecoach;
        /// <summary>
        /// Origin of shots with no known shooter: the hired shot fires from here, and ShotOrigin
        /// returns it for a shooter id below zero.
        /// </summary>
        [SerializeField] Vector3 streetPoint = new Vector3(2.5f, 1.4f, 7f);
        /// <summary>
        /// Start of the parcel's arc in Delivery; it heaves up to 0.9 above the straight line on
        /// its way to the table.
        /// </summary>
        [SerializeField] Vector3 doorPoint = new Vector3(1.5f, 1.4f, 5.3f);
        /// <summary>
        /// With stampedeEnd, defines the street line along which CloudPos strings out the dust
        /// clouds; if the two points coincide, world forward is used as the direction.
        /// </summary>
        [SerializeField] Vector3 stampedeStart = new Vector3(9f, -0.5f, -12f);
        [SerializeField] Vector3 stampedeEnd = new Vector3(9f, -0.5f, 18f);
        /// <summary>
        /// Stampede shots strike at random between these two points, up to 1.6 above them; their
        /// midpoint is where every seated character looks and where OnKill is raised.
        /// </summary>
        [SerializeField] Vector3 windowHitA = new Vector3(6.45f, 1.2f, -0.5f);
        [SerializeField] Vector3 windowHitB = new Vector3(6.45f, 1.2f, 3.5f);
        [SerializeField] AudioClip gunshotClip;
        [SerializeField] AudioClip thudClip;
        /// <summary>
        /// SwingDoors does nothing unless both doors are set; their rest rotations are captured
        /// once in Start and restored after every swing and by SkipAll.
        /// </summary>
        [SerializeField] Transform doorLeft;
        [SerializeField] Transform doorRight;

        [Tooltip("Players at the game table keep a mug by the hand and sip now and then.")]
        [SerializeField] bool tableMugs;

        /// <summary>
        /// PlayerPrefs key behind ScenesEnabled; an absent key reads as enabled, since the getter
        /// defaults to 1.
        /// </summary>
        const string ScenesKey = "dc.cardScenes";

        /// <summary>
        /// Raised by Accused only when the accuser is not the local player and play is not in the
        /// street, aiming 0.25 above the other party's chest for 1.8 seconds.
        /// </summary>
        public static Action<Vector3, float> OnGlance;   // head, seconds: the view looks this way
        /// <summary>
        /// Passed to Wait, so it is divided by Speed like every pause: at Speed 2 the beat lasts
        /// 0.45 s.
        /// </summary>
        const float AccuseBeat = 0.9f;    // the point of still "you cheated!" gets to register
        /// <summary>
        /// Carries the chest position of whoever damaged the local player; Feel defers it until the
        /// round lands when a shot to that player is on record.
        /// </summary>
        public static Action<Vector3> OnPunch;
        /// <summary>
        /// ShotAt ignores a record older than this, so a Damaged event 50 s after the shot is
        /// treated as if no shot were in flight.
        /// </summary>
        const float ShotMemory = 45f;     // how long a played shot's target is remembered
        /// <summary>
        /// FlyHat runs the hat's first 0.3 s of real time at SlowMoRate, i.e. 0.45 of normal speed,
        /// for a slow-motion start.
        /// </summary>
        const float SlowMoSeconds = 0.3f;
        const float SlowMoRate = 0.45f;
        const float GatlingScale = 0.42f; // the gatling prop on the tabletop scale
        const float SpinSpacing = 0.3f;   // sideways gap between spins in the air at once
        const float SpinStagger = 0.3f;   // a later spin waits this long per spin ahead of it
        /// <summary>
        /// Palm-to-mug-origin drop before scaling: IdleSip multiplies it by mugScale, so at the
        /// default 0.8 the mug hangs 0.056 below the palm.
        /// </summary>
        const float MugGrip = 0.07f;
        /// <summary>
        /// Height of the tabletop above the table layout's origin; every prop that lands on the
        /// table sets its y to the layout's y plus this.
        /// </summary>
        const float TableTop = 0.81f;

        /// <summary>
        /// Multiplied by the body's Size in TieUp to get the height of the gag's slice in the frame
        /// returned by Attach.
        /// </summary>
        public static float GagHeight = 0.019f;

        /// <summary>
        /// Raised with a point 1.25 above the seat of an eliminated player who is not the local
        /// one, and with a point 0.4 above the window midpoint when a stampede begins.
        /// </summary>
        public static Action<Vector3> OnKill;
        /// <summary>
        /// Magnitudes passed here range from 0.05 for a gatling rising at another seat to 0.9 for
        /// an explosion.
        /// </summary>
        public static Action<float> OnShake;            // gun / explosion hit -> camera shake
        /// <summary>
        /// Raised by Play just before a scene starts, only when the actor has a body.
        /// </summary>
        public static Action<CharacterView> OnSceneStart;

        /// <summary>
        /// Created lazily by the first Sound call, as a 2D source on this object.
        /// </summary>
        AudioSource sfx;
        /// <summary>
        /// lampIntensity is the LampLight's level at Start: the stampede flicker and SkipAll
        /// restore it, and the blackout dims from it.
        /// </summary>
        Light lampLight; float lampIntensity;
        Quaternion coachRest;
        Quaternion doorRestL, doorRestR;
        /// <summary>
        /// Parent of all transient effect objects, created on first use by FxRoot; any child here
        /// makes IsBusy report true.
        /// </summary>
        Transform fxRoot;
        /// <summary>
        /// Update calls SyncCovers again only once this time has passed, at most every 0.4 s.
        /// </summary>
        float nextCoverSync;
        /// <summary>
        /// The last attack card seen, so a Responded event carrying a Shot is staged as a shot back
        /// only after a Duel; Fired resets it to default.
        /// </summary>
        CardEffect lastAttack;
        /// <summary>
        /// The powder keg; SyncKeg destroys it at the end of each event batch, so one built by
        /// Preview stays only until the next batch.
        /// </summary>
        Transform keg;
        /// <summary>
        /// Seat owner of the keg, -1 for none; SkipAll puts the keg back at this player's spot, and
        /// Explode falls back to that spot when no keg exists.
        /// </summary>
        int kegHolder = -1;
        /// <summary>
        /// Handle of the running MoveKeg so Explode can stop it; MoveKeg clears it when it
        /// finishes.
        /// </summary>
        Coroutine kegMove;
        /// <summary>
        /// The keg's point light; LateUpdate flickers its intensity while it exists.
        /// </summary>
        Light kegSpark;
        /// <summary>
        /// Scene-level parent for the idle table mugs, kept outside fxRoot so the mugs do not make
        /// IsBusy true and are not swept with the effects.
        /// </summary>
        Transform drinksRoot;
        /// <summary>
        /// Non-null while a blackout is in effect: each dimmed light with the intensity it is
        /// restored to.
        /// </summary>
        List<(Light, float)> dimmed;
        /// <summary>
        /// Blackout progress from 0 (lit) to 1 (dark), moved toward its goal in UpdateBlackout.
        /// </summary>
        float darkness;
        /// <summary>
        /// Ambient intensity captured when the blackout begins, restored when it ends or in
        /// OnDisable.
        /// </summary>
        float ambientBefore;
        /// <summary>
        /// These three are built on first use by RopeMaterial, RopeDarkMaterial and GagMaterial.
        /// </summary>
        Material ropeMaterial;
        Material ropeDarkMaterial;
        Material gagMaterial;

        /// <summary>
        /// Shared by all instances; puffMissing records a failed load so the Resources lookup and
        /// its warning happen once.
        /// </summary>
        static Material puffMaterial;
        static bool puffMissing;
        /// <summary>
        /// Loaded once from Resources by the first Saloon; when it is absent the saloon round uses
        /// the mug prefab.
        /// </summary>
        static GameObject shotGlassPrefab;

        /// <summary>
        /// Cylinder spins still on screen, in arrival order; SpinOffset centres them as a row and
        /// each spin removes itself when done.
        /// </summary>
        readonly List<Transform> spins = new List<Transform>();
        /// <summary>
        /// Bonds sliding off in Untie, held here so SkipAll can destroy any that were stopped
        /// mid-slide.
        /// </summary>
        readonly List<Transform> looseBonds = new List<Transform>();

        /// <summary>
        /// Persists in PlayerPrefs as 1 or 0; when false, OnEvents clears what is in flight and
        /// stages nothing.
        /// </summary>
        public static bool ScenesEnabled
        {
            get => PlayerPrefs.GetInt(ScenesKey, 1) == 1;
            set => PlayerPrefs.SetInt(ScenesKey, value ? 1 : 0);
        }

        /// <summary>
        /// Captures the rest states that SkipAll and the scenes restore: the first light named
        /// LampLight and its intensity, and the doors' and stagecoach's local rotations.
        /// </summary>
        void Start()
        {
            foreach (var l in UnityEngine.Object.FindObjectsByType<Light>())
                if (l.name == "LampLight") { lampLight = l; lampIntensity = l.intensity; break; }
            if (doorLeft != null) doorRestL = doorLeft.localRotation;
            if (doorRight != null) doorRestR = doorRight.localRotation;
            if (stagecoach != null) coachRest = stagecoach.localRotation;
        }

        /// <summary>
        /// Lazily created child of this object; every Spawn, Puff, Flash and Bit is parented here
        /// so one sweep removes them all.
        /// </summary>
        Transform FxRoot
        {
            get
            {
                if (fxRoot == null)
                {
                    fxRoot = new GameObject("ActionFX").transform;
                    fxRoot.SetParent(transform, false);
                }
                return fxRoot;
            }
        }

        /// <summary>
        /// Per-player scene state, keyed by player id, created on demand by Get and emptied by
        /// ResetAll.
        /// </summary>
        readonly Dictionary<int, Actor> actors = new Dictionary<int, Actor>();

        /// <summary>
        /// True while any effect object lives under the effects root or any actor's scene routine
        /// runs. Spin cylinders, cages, the keg and idle sips are kept elsewhere and do not count.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                if (fxRoot != null && fxRoot.childCount > 0) return true;
                foreach (var a in actors.Values)
                    if (a.Routine != null) return true;
                return false;
            }
        }

        /// <summary>
        /// Snaps every scene to its end state at once. StopAllCoroutines ends Run, Cinch, Untie,
        /// MoveCage and every flight without running their tails, so each piece of state they would
        /// have tidied is reset by hand here.
        /// </summary>
        public void SkipAll()
        {
            // Stops every coroutine this component started, including door swings, spins and cage
            // moves, which is why their handles and leftovers are cleared below.
            StopAllCoroutines();
            // Spin cylinders are parented at scene root, not under the effects root, so they need
            // their own sweep.
            ClearSpins();
            // Destroys bonds whose Untie was cut off while they were still sliding off.
            DropLooseBonds();
            // These handles point at coroutines that are already stopped; clearing them keeps
            // Explode and StartDoorSwing from stopping a dead coroutine later.
            kegMove = null;
            doorSwing = null;
            foreach (var a in actors.Values)
            {
                // Cleared before Release so IsBusy no longer sees this actor as running.
                a.Routine = null;
                Release(a);
                // Restores the body's gaze, which scenes may have turned.
                a.Body?.LookAhead();
                // Preserve the state, not the flourish: someone still jailed keeps the cage and the bonds.
                bool jailed = table.View != null && a.Id < table.View.Players.Count && table.View.Players[a.Id].IsAlive && Jailed(a.Id);
                // A jailed player keeps their bonds at full size, undoing a Cinch cut off while
                // the ropes were still up to 1.45 times too large; anyone else loses them.
                if (a.Bonds != null)
                {
                    if (jailed)
                    {
                        foreach (var b in a.Bonds) if (b != null) b.localScale = UnitScale(b);
                    }
                    else ClearBonds(a);
                }
                // A jailed player's cage is dropped fully (CageDrop 0 puts it on the floor, 1
                // lifts it 2.6 up and out of view); anyone else's cage is destroyed.
                if (a.Cage != null)
                {
                    if (jailed) a.CageDrop = 0f;
                    else { Destroy(a.Cage.gameObject); a.Cage = null; }
                }
            }
            // Removes every transient effect still alive: props, puffs, bits, flashes, hats,
            // knives and the gatling.
            if (fxRoot != null)
                foreach (Transform child in fxRoot) Destroy(child.gameObject);
            // The keg is put back at rest on its holder's spot, cancelling any roll or drop that
            // was under way.
            if (keg != null && kegHolder >= 0)
            {
                keg.position = KegSpot(kegHolder);
                keg.rotation = Quaternion.identity;
            }
            // The lamp, doors and coach go back to the rest values captured in Start, whatever a
            // stampede or delivery left them at.
            if (lampLight != null) lampLight.intensity = lampIntensity;
            if (doorLeft != null) doorLeft.localRotation = doorRestL;
            if (doorRight != null) doorRight.localRotation = doorRestR;
            if (stagecoach != null) stagecoach.localRotation = coachRest;
        }

        /// <summary>
        /// Only one door swing runs at a time; a new one stops the previous and restarts from the
        /// stored rest rotations, so swings never stack.
        /// </summary>
        Coroutine doorSwing;
        void StartDoorSwing(float duration, float degrees)
        {
            if (doorSwing != null) StopCoroutine(doorSwing);
            doorSwing = StartCoroutine(SwingDoors(duration, degrees));
        }

        /// <summary>
        /// Playback speed from the bot delay: BotDelay 1 gives 1.4; 0.5 gives 2.8, clamped to 2.2;
        /// 3 gives 0.47, clamped to 0.7; a delay of 0.1 or less gives 14, clamped to 2.2. Waits and
        /// Tweens divide by it, so larger means faster.
        /// </summary>
        float Speed => Mathf.Clamp(1.4f / Mathf.Max(0.1f, controller.BotDelay), 0.7f, 2.2f);

        /// <summary>
        /// Subscribes to the controller's event batches while enabled; OnDisable unsubscribes.
        /// </summary>
        void OnEnable() { controller.EventsReceived += OnEvents; }
        /// <summary>
        /// Also undoes a blackout in progress, restoring each dimmed light, the ambient level and
        /// the flame scale, since UpdateBlackout will not run while disabled.
        /// </summary>
        void OnDisable()
        {
            controller.EventsReceived -= OnEvents;
            if (dimmed != null)
            {
                foreach (var (light, was) in dimmed) if (light != null) light.intensity = was;
                RenderSettings.ambientIntensity = ambientBefore;
                dimmed = null;
            }
            SaloonLife.FlameScale = 1f;
            darkness = 0f;
        }

        /// <summary>
        /// The local player is the camera rather than a body at the table, so many paths branch on
        /// this.
        /// </summary>
        bool IsLocal(int playerId) => playerId == table.LocalId;

        /// <summary>
        /// The street duel's figure wins when a duel is running; otherwise the character at the
        /// player's seat. The local player at the table and unknown ids get null.
        /// </summary>
        CharacterView BodyOf(int playerId)
        {
            var figure = StreetDuel.Current != null ? StreetDuel.Current.FigureOf(playerId) : null;
            if (figure != null) return figure;
            if (table.View == null || playerId < 0 || IsLocal(playerId)) return null;
            int seat = table.SeatOf(playerId);
            foreach (var t in seatTargets) if (t.SeatIndex == seat) return t.Character;
            return null;
        }

        /// <summary>
        /// Creates the record on first request. When the body has changed, for instance between
        /// table and street, the running scene is cancelled and bonds are cleared, because they
        /// hang off the old body.
        /// </summary>
        Actor Get(int playerId)
        {
            if (!actors.TryGetValue(playerId, out var a)) actors[playerId] = a = new Actor { Id = playerId };
            var body = BodyOf(playerId);
            if (a.Body != body) { Cancel(a); ClearBonds(a); a.Body = body; }
            return a;
        }

        /// <summary>
        /// Bounds-checked liveness: false with no view, with a negative id, or with an id past the
        /// end of the player list.
        /// </summary>
        bool Alive(int playerId)
        {
            var view = table.View;
            return view != null && playerId >= 0 && playerId < view.Players.Count && view.Players[playerId].IsAlive;
        }

        /// <summary>
        /// Where shots and throws aim: 0.30 below the head of a body, 0.25 below the camera for the
        /// local player, or 1.0 above the seat transform otherwise.
        /// </summary>
        Vector3 ChestOf(int playerId)
        {
            var body = BodyOf(playerId);
            if (body != null) return body.HeadPosition - Vector3.up * 0.30f;
            if (IsLocal(playerId)) return viewCamera.transform.position - Vector3.up * 0.25f;
            return table.Layout.Seat(table.SeatOf(playerId)).position + Vector3.up * 1.0f;
        }

        /// <summary>
        /// The layout's transform for the seat this player occupies.
        /// </summary>
        Transform SeatOf(int playerId) => table.Layout.Seat(table.SeatOf(playerId));

        // ---- events -----------------------------------------------------

        void OnEvents(IReadOnlyList<GameEvent> events)
        {
            // No table view yet means there is nothing to stage or to position against.
            if (table.View == null) return;
            // The card scenes are switched off: clear anything still in flight
            if (!ScenesEnabled)
            {
                // Only resets when something is actually in flight, so a disabled setting costs
                // nothing per batch.
                if (actors.Count > 0 || keg != null) ResetAll();
                return;
            }
            // Each event starts at most one scene; Play cancels that actor's previous scene, so
            // later events in the same batch for the same actor win.
            foreach (var e in events)
            {
                switch (e.Type)
                {
                    case GameEventType.TurnStarted:
                        ResetAll();                               // new round: everyone back at their posts
                        break;

                    case GameEventType.CardPlayed:
                        // The attack the target may answer, so a reaction is read as the answer it is
                        if (e.Card != null && e.Card.Def.Effect == CardEffect.Duel) lastAttack = CardEffect.Duel;
                        else if (e.Card != null && e.Card.Def.Effect == CardEffect.Volley)
                        {
                            lastAttack = CardEffect.Volley;
                            // Gatling targets everyone else alive, starting from the next seat id;
                            // it falls back to a revolver volley when no gatling miniature is
                            // configured.
                            Play(e.Actor, Gatling(Get(e.Actor), OthersAlive(e.Actor)));
                        }
                        else if (e.Card != null && e.Card.Def.Effect == CardEffect.Knife && e.Text == "throw" && e.Target >= 0)
                            Play(e.Actor, ThrowKnife(Get(e.Actor), e.Target));
                        else if (e.Card != null && e.Card.Def.Effect == CardEffect.Stagecoach)
                            StartCoroutine(Delivery(e.Actor, sackPrefab, 0.3f));
                        else if (e.Card != null && e.Card.Def.Effect == CardEffect.Express)
                            StartCoroutine(Delivery(e.Actor, chestPrefab, 0.32f));
                        else if (e.Card != null && e.Card.Def.Effect == CardEffect.Beer)
                        {
                            int drinker = e.Target >= 0 ? e.Target : e.Actor;              // the new owner drinks
                            Play(drinker, Drink(Get(drinker), bottlePrefab, bottleScale, 0.13f, null));
                        }
                        else if (e.Card != null && e.Card.Def.Effect == CardEffect.Saloon) StartCoroutine(Saloon());
                        else if (e.Card != null && e.Card.Def.Effect == CardEffect.Coffee)
                            Play(e.Actor, Drink(Get(e.Actor), mugPrefab, mugScale, 0.1f, null));
                        else if (e.Card != null && e.Card.Def.Effect == CardEffect.HiredGun)
                        {
                            lastAttack = CardEffect.HiredGun;                         // an incoming shot
                            if (e.Target >= 0) StartCoroutine(HiredShot(e.Target));    // from nowhere
                        }
                        else if (e.Card != null && e.Card.Def.Effect == CardEffect.Blast)
                        {
                            lastAttack = CardEffect.Blast;                    // an incoming throw
                            if (e.Target >= 0) StartCoroutine(Thrown(e.Target));
                        }
                        break;

                    case GameEventType.Fired:
                        lastAttack = default;                                // the undead's own attack is not a held one
                        // A single aimed shot at the target; the record made by Shoot lets Feel
                        // defer this target's hit or miss until the round lands.
                        if (e.Target >= 0) Play(e.Actor, Shoot(Get(e.Actor), new[] { e.Target }));
                        break;

                    case GameEventType.CoverHit:
                        // The actor here is the one whose cover stopped the shot: they lean aside
                        // while Feel stages the iron sparks in front of them.
                        Play(e.Actor, Dodge(Get(e.Actor)));
                        break;

                    case GameEventType.Accused:
                        Accused(e);
                        break;

                    case GameEventType.CutLoose:
                        // With Flag false and a target other than the actor, the actor shoots at a
                        // point 0.22 below the target's chest, where the ropes sit.
                        if (!e.Flag && e.Target >= 0 && e.Target != e.Actor)
                            Play(e.Actor, ShootRopes(Get(e.Actor), ChestOf(e.Target) + Vector3.down * 0.22f));
                        break;

                    case GameEventType.BeerSaved:
                        Play(e.Actor, Drink(Get(e.Actor), bottlePrefab, bottleScale, 0.13f, null));
                        break;

                    case GameEventType.Responded:
                        if (e.Card != null)
                        {
                            // Only Dodge and Shot responses are staged; any other response card
                            // passes through.
                            if (e.Card.Def.Effect == CardEffect.Dodge) Play(e.Actor, Dodge(Get(e.Actor)));
                            else if (e.Card.Def.Effect == CardEffect.Shot)
                            {
                                // Answering a Shoot bang-for-bang: the answer IS a shot back
                                if (lastAttack == CardEffect.Duel && e.Target >= 0) Play(e.Actor, Shoot(Get(e.Actor), new[] { e.Target }));
                            }
                        }
                        break;

                    case GameEventType.CardFlipped:
                        // Amount is the chamber that came up, Target the lucky-chamber count (2
                        // when absent) and Flag whether the flip was lucky; a dynamite flip that
                        // is not lucky also blows the keg.
                        if (e.Amount >= 1) StartCoroutine(SpinCylinder(e.Amount, e.Target >= 0 ? e.Target : 2, e.Flag));
                        if (e.Text == "dynamite" && !e.Flag) Explode();
                        break;

                    case GameEventType.PlayerEliminated:
                        // The fallen player is Target when given, otherwise Actor; their running
                        // scene is cancelled, but their record stays until ResetAll.
                        if (actors.TryGetValue(e.Target >= 0 ? e.Target : e.Actor, out var dead))
                            Cancel(dead);                                    // the pose drops with the body
                        // No OnKill for the local player, who has no body at the table.
                        if (e.Target >= 0 && e.Target != table.LocalId)
                            OnKill?.Invoke(table.Layout.Seat(table.SeatOf(e.Target)).position + Vector3.up * 1.25f);
                        break;
                }
            }
            // Feel makes a second pass over the same batch for the delayed shot outcomes; the keg
            // and cages are then reconciled with the table state.
            Feel(events);
            SyncKeg();
            SyncCages();
        }

        /// <summary>
        /// Stages an accusation: the view glances at the other party, the room hushes, a hammer
        /// cocks, and the accuser's arm points at the accused.
        /// </summary>
        void Accused(GameEvent e)
        {
            if (e.Actor < 0 || e.Target < 0) return;
            if (e.Actor != table.LocalId && !TableInput.InStreet)
            {
                // Whichever of the two is not the local player is the one to look at.
                int other = e.Target == table.LocalId ? e.Actor : e.Target;
                OnGlance?.Invoke(ChestOf(other) + Vector3.up * 0.25f, 1.8f);
            }
            // The hush lasts 1.7 s, roughly the length of the accuse scene at normal speed.
            AudioDirector.Hush(1.7f);
            Sound(SoundBank.Pick(SoundBank.Cock), 0.7f, 0.04f);
            // Flag tells the scene whether the accused was caught, which picks the flinch or the
            // dry-fire and nod ending.
            Play(e.Actor, Accuse(Get(e.Actor), e.Target, e.Flag));
        }

        /// <summary>Play a specific scene now, for the browse camera and the tests.</summary>
        public void Preview(string scene, int actor, int target = -1)
        {
            // Scene names not matched below do nothing.
            if (table.View == null) return;
            switch (scene)
            {
                case "shot": Play(actor, Shoot(Get(actor), new[] { target })); break;
                case "volley": Play(actor, Shoot(Get(actor), OthersAlive(actor))); break;
                case "dodge": Play(actor, Dodge(Get(actor))); break;
                case "beer": Play(actor, Drink(Get(actor), bottlePrefab, bottleScale, 0.13f, null)); break;
                case "saloon": StartCoroutine(Saloon()); break;
                case "keg":
                    // The preview keg is built 0.6 above its spot, so MoveKeg takes its
                    // dropping-in branch.
                    if (keg == null) { keg = BuildKeg(); keg.position = KegSpot(actor) + Vector3.up * 0.6f; }
                    kegHolder = actor;
                    kegMove = StartCoroutine(MoveKeg(KegSpot(actor)));
                    break;
                case "boom": Explode(); break;
                case "stampede": StartCoroutine(Stampede()); break;
                case "stagecoach": StartCoroutine(Delivery(actor, sackPrefab, 0.3f)); break;
                case "express": StartCoroutine(Delivery(actor, chestPrefab, 0.32f)); break;
                case "jail":
                {
                    // Ropes when the body has an arm rig, otherwise a cage dropped from above, as
                    // in SyncCages.
                    var a = Get(actor);
                    if (Rigged(a)) { if (a.Bonds == null) TieUp(a); }  // straight onto the body
                    else if (a.Cage == null) { a.Cage = BuildCage(actor); a.CageDrop = 1f; StartCoroutine(MoveCage(a, 0f, 0.45f)); }
                    break;
                }
                case "unjail":
                {
                    // Ropes slip off and the cage lifts away; MoveCage to 1 destroys the cage when
                    // it finishes.
                    var a = Get(actor);
                    if (a.Bonds != null) StartCoroutine(Untie(a));
                    if (a.Cage != null) StartCoroutine(MoveCage(a, 1f, 0.6f));
                    break;
                }
            }
        }

        /// <summary>
        /// Everyone alive but the actor, starting at the next id and wrapping: with 4 players and
        /// actor 2 the order is 3, 0, 1, skipping any who are dead.
        /// </summary>
        int[] OthersAlive(int actor)
        {
            var list = new List<int>();
            var view = table.View;
            for (int i = 1; i < view.Players.Count; i++)
            {
                int id = (actor + i) % view.Players.Count;
                if (view.Players[id].IsAlive) list.Add(id);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Harder than SkipAll: every actor's cage, bonds and mug go, the actor records are
        /// forgotten, the keg is destroyed and hats are restored. Coroutines not tied to an actor
        /// keep running.
        /// </summary>
        void ResetAll()
        {
            foreach (var a in actors.Values)
            {
                Cancel(a);
                ClearBonds(a);
                if (a.Cage != null) Destroy(a.Cage.gameObject);
                if (a.TableMug != null) Destroy(a.TableMug.gameObject);
            }
            DropLooseBonds();
            actors.Clear();
            if (keg != null) Destroy(keg.gameObject);
            keg = null;
            kegHolder = -1;
            if (fxRoot != null) foreach (Transform child in fxRoot) Destroy(child.gameObject);
            ResetFeel();
        }

        // ---- the machinery ----------------------------------------------

        void Play(int playerId, IEnumerator routine)
        {
            // Negative ids mean no actor; nothing is staged.
            if (playerId < 0) return;
            var a = Get(playerId);
            // One scene per person: starting a new one stops the old and releases its prop and
            // pose first.
            Cancel(a);
            if (a.Body != null) OnSceneStart?.Invoke(a.Body);
            // Routine is stored after StartCoroutine returns, which is why Run waits at least one
            // frame before clearing it.
            a.Routine = StartCoroutine(Run(a, routine));
        }

        /// <summary>
        /// Wraps a scene so that when it ends, normally or empty, the actor is marked idle and its
        /// prop and pose are released.
        /// </summary>
        IEnumerator Run(Actor a, IEnumerator routine)
        {
            int started = Time.frameCount;
            yield return routine;
            // A routine that ends without waiting would clear Routine before Play stores the
            // handle, leaving the actor busy for good: it ends a frame later instead.
            if (Time.frameCount == started) yield return null;
            // Release destroys the prop and zeroes the arm weight, lean and head tilt, so a scene
            // need not tidy up after itself.
            a.Routine = null;
            Release(a);
        }

        /// <summary>
        /// Also stops an idle sip, so a scene never fights the mug for the arm; Release then puts
        /// the mug back at rest.
        /// </summary>
        void Cancel(Actor a)
        {
            if (a.Routine != null) StopCoroutine(a.Routine);
            a.Routine = null;
            if (a.Sip != null) StopCoroutine(a.Sip);
            Release(a);
        }

        /// <summary>
        /// Safe to repeat: destroys the held prop, shows the tabletop weapon again, puts the mug
        /// back at rest and zeroes the body's arm weight, lean and head tilt.
        /// </summary>
        static void Release(Actor a)
        {
            if (a.Prop != null) Destroy(a.Prop.gameObject);
            a.Prop = null;
            // Aim hid this card view while its miniature was in the hand.
            if (a.TableGun != null) a.TableGun.SetActive(true); // the tabletop weapon comes back
            a.TableGun = null;
            // Held and Holding go back to their defaults, so the next prop follows the hand and
            // the grip opens.
            a.Held = true;
            a.Sip = null;
            a.Holding = false;
            if (a.TableMug != null) a.TableMug.position = a.MugRest;
            if (a.Body != null) { a.Body.ArmWeight = 0; a.Body.Lean = 0; a.Body.HeadTilt = 0; }
        }

        /// <summary>Instantiates a prop under the effects root: colliders off, no shadows.</summary>
        Transform Spawn(GameObject prefab, float scale)
        {
            // A null prefab gives null; callers check before using the prop.
            if (prefab == null) return null;
            var go = Instantiate(prefab, FxRoot);
            go.transform.localScale = Vector3.one * scale;
            // Colliders are removed so props never push bodies or take raycasts, and shadows are
            // turned off below.
            foreach (var c in go.GetComponentsInChildren<Collider>()) Destroy(c);
            foreach (var r in go.GetComponentsInChildren<Renderer>())
                r.shadowCastingMode = ShadowCastingMode.Off;
            return go.transform;
        }

        // ---- every frame: props ride the body's hands --------------------

        void LateUpdate()
        {
            // Runs after the body's own animation has placed the hands, so the prop lands where
            // the palm ends up this frame.
            foreach (var a in actors.Values)
            {
                // Held is false while a body reaches for a served glass, so the glass stays where
                // it stands until the hand arrives.
                if (a.Prop == null || !a.Held) continue;
                // A bodyless local player uses FreePalm, which the scene moves each frame.
                Vector3 palm = a.Body != null ? a.Body.PalmPosition : a.FreePalm;
                Vector3 up = a.PropUp.normalized;
                Vector3 forward;
                // For drinks, up is exact and forward is projected onto the plane it defines; when
                // forward is parallel to up, world forward is projected instead so LookRotation
                // stays valid.
                if (a.UpPrimary)                                   // held upright: up wins over forward
                {
                    forward = Vector3.ProjectOnPlane(a.PropForward, up);
                    if (forward.sqrMagnitude < 0.0001f) forward = Vector3.ProjectOnPlane(Vector3.forward, up);
                }
                else forward = a.PropForward;                      // dead ahead, whatever the hand is doing
                // The prop's origin hangs Grip below the palm along its own up, so a mug hangs
                // from the hand rather than sitting in it.
                a.Prop.SetPositionAndRotation(palm - up * a.Grip, Quaternion.LookRotation(forward, up));
            }
            foreach (var a in actors.Values)
            {
                // The cage's height follows CageDrop: 0 puts it at y 0 on the floor, 1 raises it
                // 2.6 above.
                if (a.Cage == null) continue;
                var p = a.Cage.localPosition;
                a.Cage.localPosition = new Vector3(p.x, CageHeight(a.CageDrop), p.z);
            }
            // Perlin flicker between 0.6 and 2.0 on the keg's spark.
            if (kegSpark != null) kegSpark.intensity = 0.6f + Mathf.PerlinNoise(Time.time * 18f, 0.3f) * 1.4f;
            if (keg != null)
            {
                // The keg is hidden while the store has cards on show and reappears when it
                // closes.
                bool inStore = table.View != null && table.View.Store != null && table.View.Store.Count > 0;
                if (keg.gameObject.activeSelf == inStore) keg.gameObject.SetActive(!inStore);
            }
        }

        // ---- timing -------------------------------------------------------

        static float Ease(float t) => t * t * (3f - 2f * t);

        /// <summary>
        /// Scaled by Speed: 0.5 s at Speed 2 ends after 0.25 s of game time.
        /// </summary>
        IEnumerator Wait(float seconds)
        {
            float end = Time.time + seconds / Speed;
            while (Time.time < end) yield return null;
        }

        /// <summary>Runs over <paramref name="seconds"/>, handing the 0..1 progress to the step.</summary>
        IEnumerator Tween(float seconds, Action<float> step)
        {
            // The step receives 0 up to just under 1 each frame and then exactly 1, so the final
            // pose always lands even on a long frame; the duration has a 0.01 s floor.
            float duration = Mathf.Max(0.01f, seconds / Speed);
            for (float t = 0; t < duration; t += Time.deltaTime) { step(t / duration); yield return null; }
            step(1f);
        }

        /// <summary>
        /// The local player's gun hand in front of and right of the camera: raise 0 hangs it 0.5
        /// below the view line, raise 1 lifts it to 0.17 below.
        /// </summary>
        Vector3 LocalGunHand(float raise)
        {
            var cam = viewCamera.transform;
            return cam.position + cam.forward * 0.6f + cam.right * 0.24f + cam.up * Mathf.Lerp(-0.5f, -0.17f, raise);
        }

        // ---- the revolver ---------------------------------------------------

        IEnumerator Shoot(Actor a, int[] targets)
        {
            // No targets, no scene; Run still waits a frame before clearing the actor.
            if (targets.Length == 0) yield break;
            // Each target's shot is recorded before the gun comes up, so Feel can attach its hit
            // or miss to the round's arrival.
            foreach (var t in targets) Incoming(t, a.Id);          // what each target sees coming (see Feel)
            // The draw takes 0.22 s and points at the first target; later targets are swung to.
            yield return Aim(a, ChestOf(targets[0]), 0.22f);
            for (int i = 0; i < targets.Length; i++)
            {
                var point = ChestOf(targets[i]);
                if (i > 0) yield return Swing(a, point, 0.16f);    // the volley sweeps, no re-aim
                Fire(a, point);
                // Triggers whatever Feel deferred for this target, such as the hit puff, the
                // camera punch or the knocked hat.
                ShotLanded(targets[i]);
                // A volley moves on after 0.22 s per target; a single shot lingers 0.5 s before
                // the gun goes down.
                yield return Wait(targets.Length > 1 ? 0.22f : 0.5f);
            }
            yield return Wait(0.45f);
            yield return Holster(a);
        }

        /// <summary>One aimed shot, then the gun goes down.</summary>
        IEnumerator ShootRopes(Actor a, Vector3 point)
        {
            // A slower 0.3 s draw and a 0.15 s pause before the shot, since this aim is at the
            // ropes, not a person.
            yield return Aim(a, point, 0.3f);
            yield return Wait(0.15f);
            Fire(a, point);
            yield return Wait(0.6f);
            yield return Holster(a);
        }

        /// <summary>
        /// Wind-up over the shoulder, release, and a separate flight; the thrower's hand is empty
        /// once the knife leaves it.
        /// </summary>
        IEnumerator ThrowKnife(Actor a, int target)
        {
            // Thrown at the local player, the knife lands just in front of the camera; others get it in the chest.
            var cam = viewCamera.transform;
            var point = IsLocal(target) ? cam.position + cam.forward * 0.62f - Vector3.up * 0.28f : ChestOf(target);
            // A null knife prefab gives a null prop; the wind-up still plays and no knife flies.
            a.Prop = Spawn(knifePrefab, a.Body != null ? knifeScale : knifeScale * 0.7f);
            a.Grip = 0f;
            // UpPrimary false means forward drives the orientation, so the blade turns from
            // pointing down to pointing up during the wind-up.
            a.PropUp = Vector3.up; a.UpPrimary = false;
            if (a.Body != null)
            {
                var shoulder = a.Body.ShoulderPosition;
                var windUp = shoulder + Vector3.up * 0.28f - DirFrom(a, shoulder, point) * 0.12f;  // arm cocked over the shoulder
                a.Body.ArmTarget = windUp;
                yield return Tween(0.28f, t =>
                {
                    float k = Ease(t);
                    a.Body.ArmWeight = k;
                    a.PropForward = Vector3.Slerp(Vector3.down, Vector3.up, k);     // blade up
                });
                // The arm target jumps toward the throw point; with the arm weight already at 1,
                // the arm swings forward during the short wait before release.
                a.Body.ArmTarget = GunPalm(a, point);
            }
            else
            {
                var windUp = LocalGunHand(1f) + viewCamera.transform.up * 0.12f;
                yield return Tween(0.28f, t =>
                {
                    float k = Ease(t);
                    a.FreePalm = Vector3.Lerp(LocalGunHand(0f), windUp, k);
                    a.PropForward = Vector3.Slerp(Vector3.down, Vector3.up, k);
                });
            }
            yield return Wait(0.07f);
            var knife = a.Prop;
            // Clearing Prop hands the knife to FlyKnife, so the later Release no longer destroys
            // it; it stays under the effects root.
            a.Prop = null;                                         // the hand lets go
            if (knife != null) StartCoroutine(FlyKnife(knife, knife.position, point));
            yield return Wait(0.45f);
            yield return Holster(a);
        }

        /// <summary>
        /// A 0.12-high arc through the midpoint with two full tumbles about the sideways axis, then
        /// the knife sticks 0.05 short of the target for 0.9 s.
        /// </summary>
        IEnumerator FlyKnife(Transform knife, Vector3 from, Vector3 to)
        {
            var dir = (to - from).normalized;
            var side = Vector3.Cross(dir, Vector3.up).normalized;
            // Thrown straight up or down, the cross product is zero, so world right serves as the
            // tumble axis.
            if (side.sqrMagnitude < 0.0001f) side = Vector3.right;
            // 0.32 s divided by Speed with a 0.18 s floor: at Speed 2.2 that is 0.145 s, raised to
            // 0.18.
            float duration = Mathf.Max(0.18f, 0.32f / Speed);
            for (float t = 0; t < duration && knife != null; t += Time.deltaTime)
            {
                float k = t / duration;
                knife.position = Vector3.Lerp(from, to, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.12f;
                knife.rotation = Quaternion.AngleAxis(k * 720f, side) * Quaternion.LookRotation(dir) * Quaternion.Euler(knifeEuler);
                yield return null;
            }
            if (knife == null) yield break;
            knife.position = to - dir * 0.05f;
            knife.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(knifeEuler);   // stuck in
            // A bigger shake when the knife sticks within 0.7 of the camera, i.e. thrown at the
            // local player.
            OnShake?.Invoke(Vector3.Distance(to, viewCamera.transform.position) < 0.7f ? 0.3f : 0.08f);
            // The knife stays stuck for 0.9 s.
            yield return Wait(0.9f);
            if (knife != null) Destroy(knife.gameObject);
        }

        /// <summary>
        /// Two rounds at the point, the second 0.6 to its right, then the gun goes down.
        /// </summary>
        IEnumerator ShootAt(Actor a, Vector3 point)
        {
            yield return Aim(a, point, 0.22f);
            Fire(a, point);
            yield return Wait(0.3f);
            Fire(a, point + Vector3.right * 0.6f);               // a second round into the night (Wild Shot)
            yield return Wait(0.5f);
            yield return Holster(a);
        }

        /// <summary>
        /// The hand's target, 0.9 of an arm's length from a point 0.14 above the shoulder toward
        /// the aim point; the local player uses the raised camera-side hand.
        /// </summary>
        Vector3 GunPalm(Actor a, Vector3 point)
        {
            if (a.Body == null) return LocalGunHand(1f);
            var shoulder = a.Body.ShoulderPosition + Vector3.up * 0.14f;
            return shoulder + (point - shoulder).normalized * a.Body.ArmLength * 0.9f;
        }

        /// <summary>The drawn weapon's own miniature, or the generic revolver when it, or its library, has none.</summary>
        GameObject WeaponPrefab(int playerId, out bool laidOut)
        {
            // Returns the miniature of the player's equipped weapon when the library has a model
            // for it, setting laidOut; otherwise the generic revolver.
            laidOut = false;
            var view = controller.Session?.View;
            var owned = view != null && playerId >= 0 && playerId < view.Players.Count ? Rules.Weapon(view.Players[playerId]) : null;
            if (owned != null && weaponLibrary != null && weaponLibrary.TryGet(owned.Def.Id, out var entry) && entry.prefab != null)
            { laidOut = true; return entry.prefab; }
            return revolverPrefab;
        }

        /// <summary>How far down the barrel the round leaves, in the prefab's own local units (0.33 when unknown).</summary>
        readonly Dictionary<GameObject, float> muzzles = new Dictionary<GameObject, float>();
        /// <summary>
        /// Measured once per prefab and cached: the farthest +z reached by any mesh's bounds front,
        /// in the prefab root's space; 0.05 or less falls back to 0.33.
        /// </summary>
        float MuzzleLength(GameObject prefab)
        {
            if (prefab == null) return 0.33f;
            if (muzzles.TryGetValue(prefab, out var m)) return m;
            float farthest = 0f;
            foreach (var f in prefab.GetComponentsInChildren<MeshFilter>())
                if (f.sharedMesh != null)
                {
                    // The bounds' centre in x and y with its max z, taken to world and back into
                    // the root's frame, so nested child transforms are accounted for.
                    var corner = prefab.transform.InverseTransformPoint(f.transform.TransformPoint(new Vector3(f.sharedMesh.bounds.center.x, f.sharedMesh.bounds.center.y, f.sharedMesh.bounds.max.z)));
                    farthest = Mathf.Max(farthest, corner.z);
                }
            return muzzles[prefab] = farthest > 0.05f ? farthest : 0.33f;
        }

        IEnumerator Aim(Actor a, Vector3 point, float seconds)
        {
            // Spawns the gun and records its muzzle length, then eases the arm up and the barrel
            // from hanging down to pointing at the target.
            var prefab = WeaponPrefab(a.Id, out bool laidOut);
            a.Prop = Spawn(prefab, a.Body != null ? revolverScale : revolverScale * 0.7f);
            a.Muzzle = MuzzleLength(prefab);
            // The drawn weapon leaves the table while it is in the hand
            if (laidOut && a.TableGun == null)
            {
                // A laid-out weapon's card view is hidden while its model is in the hand; Release
                // shows it again.
                var owned = Rules.Weapon(controller.Session.View.Players[a.Id]);
                var view = owned != null ? table.ViewOf(owned.Uid) : null;
                if (view != null && view.gameObject.activeSelf) { a.TableGun = view.gameObject; a.TableGun.SetActive(false); }
            }
            if (a.Prop != null && !laidOut)
            {
                // No laid-out miniature: paint the seat's own chosen revolver finish on the piece
                var finish = IsLocal(a.Id) ? PlayerProfile.Current.Revolver
                    : controller.Session?.ProfileOf(a.Id)?.Revolver;
                if (finish != null) CharacterLook.ApplyFinish(a.Prop.gameObject, finish.Asset);
            }
            a.Grip = 0.02f;                                       // asset origin is at the hammer: grip nearly on it
            a.PropUp = Vector3.up; a.UpPrimary = false;           // straight at the aim point, whatever the hand is doing
            // The starting palm, used for the initial barrel tilt toward the target.
            Vector3 start = a.Body != null ? a.Body.PalmPosition : LocalGunHand(0f);
            // The arm's target is set once; only its weight eases in, so the body blends from rest
            // to full aim.
            if (a.Body != null) a.Body.ArmTarget = GunPalm(a, point);
            yield return Tween(seconds, t =>
            {
                float k = Ease(t);
                var palm = a.Body != null ? a.Body.PalmPosition : Vector3.Lerp(LocalGunHand(0f), LocalGunHand(1f), k);
                a.FreePalm = palm;
                if (a.Body != null) a.Body.ArmWeight = k;
                // The barrel starts pointing down, tipped 0.3 toward the target, and ends aimed
                // from the current palm at the point.
                a.PropForward = Vector3.Slerp(Vector3.down + DirFrom(a, start, point) * 0.3f, DirFrom(a, palm, point), k);
            });
        }

        /// <summary>
        /// Moves an already raised gun to a new point without lowering it, easing the arm target
        /// and the barrel direction together.
        /// </summary>
        IEnumerator Swing(Actor a, Vector3 point, float seconds)
        {
            Vector3 fromTarget = a.Body != null ? a.Body.ArmTarget : a.FreePalm;
            Vector3 fromFwd = a.PropForward;
            Vector3 toTarget = GunPalm(a, point);
            yield return Tween(seconds, t =>
            {
                float k = Ease(t);
                if (a.Body != null) a.Body.ArmTarget = Vector3.Lerp(fromTarget, toTarget, k);
                var palm = a.Body != null ? a.Body.ArmTarget : a.FreePalm;
                a.PropForward = Vector3.Slerp(fromFwd, DirFrom(a, palm, point), k);
            });
        }

        /// <summary>
        /// Unit direction between two points; the zero vector when they coincide.
        /// </summary>
        static Vector3 DirFrom(Actor a, Vector3 from, Vector3 to) => (to - from).normalized;

        /// <summary>
        /// Without a prop, for example when the prefab is null, nothing fires and no smoke, sound
        /// or shake follows.
        /// </summary>
        void Fire(Actor a, Vector3 point)
        {
            if (a.Prop == null) return;
            var palm = a.Body != null ? a.Body.ArmTarget : a.FreePalm;
            Vector3 dir = (point - palm).normalized;
            a.PropForward = dir;
            float gunScale = a.Prop.localScale.x;
            // The muzzle sits Muzzle times the gun's scale along the aim from the palm, 0.03
            // higher: a muzzle length of 0.33 at scale 1 puts it 0.33 ahead.
            Vector3 muzzle = palm + dir * a.Muzzle * gunScale + Vector3.up * 0.03f;

            // A smaller cloud for the local player's gun, which sits close to the camera.
            GunSmoke(muzzle, dir, a.Body != null ? 1f : 0.4f);
            Flash(muzzle, new Color(1f, 0.75f, 0.4f), 6f, 2.5f, 0.07f);

            // The local player's own shot is louder, at full volume against 0.8.
            Sound(Gunshot, a.Body != null ? 0.8f : 1f, 0.08f);
            StartCoroutine(Kick(a));
            bool nearMe = viewCamera != null && Vector3.Distance(point, viewCamera.transform.position) < 0.7f;
            // The local player's shot shakes most (0.45); a shot landing within 0.7 of the camera
            // gives 0.4, any other 0.18.
            OnShake?.Invoke(a.Body == null ? 0.45f : nearMe ? 0.4f : 0.18f);
        }

        /// <summary>
        /// The barrel lifts up to a quarter of the way toward straight up and back over 0.18 s of
        /// game time, not scaled by Speed, and ends exactly on the aim.
        /// </summary>
        IEnumerator Kick(Actor a)
        {
            Vector3 aimed = a.PropForward;
            float dur = 0.18f;
            for (float t = 0; t < dur && a.Prop != null; t += Time.deltaTime)
            {
                float k = Mathf.Sin(t / dur * Mathf.PI);
                a.PropForward = Vector3.Slerp(aimed, Vector3.up, k * 0.25f);    // barrel up, recovered below
                yield return null;
            }
            a.PropForward = aimed;
        }

        /// <summary>
        /// Lowers the arm or the local hand and tips the barrel down; the prop itself is destroyed
        /// by Release when Run finishes.
        /// </summary>
        IEnumerator Holster(Actor a)
        {
            Vector3 fromFwd = a.PropForward;
            yield return Tween(0.25f, t =>
            {
                float k = Ease(t);
                if (a.Body != null) a.Body.ArmWeight = 1 - k; else a.FreePalm = Vector3.Lerp(LocalGunHand(1f), LocalGunHand(0f), k);
                a.PropForward = Vector3.Slerp(fromFwd, Vector3.down, k);
            });
        }

        /// <summary>
        /// A 24-degree lean to a random side in 0.14 s, held, then eased back; the bodyless local
        /// player has no lean.
        /// </summary>
        IEnumerator Dodge(Actor a)
        {
            if (a.Body == null) yield break;
            float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            yield return Tween(0.14f, t => a.Body.Lean = side * 24f * Ease(t));
            yield return Wait(0.35f);
            yield return Tween(0.35f, t => a.Body.Lean = side * 24f * (1 - Ease(t)));
        }

        // ---- drinking -------------------------------------------------------

        IEnumerator Drink(Actor a, GameObject prefab, float scale, float grip, Transform served)
        {
            if (served != null)
            {
                a.Prop = served;
                // Reparented under the effects root with its world pose kept, so Release destroys
                // it when the drink ends.
                served.SetParent(FxRoot, true);
            }
            else a.Prop = Spawn(prefab, scale);
            if (a.Prop == null) yield break;
            // The grip offset scales with the prop, so smaller glasses hang closer to the palm.
            a.Grip = grip * scale;
            a.PropUp = Vector3.up; a.UpPrimary = true;
            a.PropForward = a.Body != null ? a.Body.transform.forward : viewCamera.transform.forward;

            if (a.Body == null)                                   // the local view: the glass comes up to the camera
            {
                var cam = viewCamera.transform;
                var low = cam.position + cam.forward * 0.55f - cam.up * 0.55f;
                var lips = cam.position + cam.forward * 0.38f - cam.up * 0.1f;
                // Shrunk further so the glass near the camera does not fill the view.
                a.Prop.localScale *= 0.75f;
                // A served glass rises from where it stands rather than from the usual low spot.
                if (served != null) low = served.position;
                yield return Tween(0.45f, t => a.FreePalm = Vector3.Lerp(low, lips, Ease(t)));
                // Tipped toward the camera, with a slight upward bias, and later tipped back.
                yield return Tween(0.3f, t => a.PropUp = Vector3.Slerp(Vector3.up, -cam.forward + Vector3.up * 0.2f, Ease(t)));
                yield return Wait(0.5f);
                yield return Tween(0.3f, t => a.PropUp = Vector3.Slerp(-cam.forward + Vector3.up * 0.2f, Vector3.up, Ease(t)));
                yield return Tween(0.4f, t => a.FreePalm = Vector3.Lerp(lips, low, Ease(t)));
                yield break;
            }

            var body = a.Body;
            // A drinking spot 0.18 in front of the mouth and 0.04 lower.
            var mouthHold = body.MouthPosition + body.transform.forward * 0.18f - body.transform.up * 0.04f;
            // The hand reaches for the served glass's grip point, or starts from the palm for a
            // spawned one.
            body.ArmTarget = served != null ? served.position + Vector3.up * a.Grip : body.PalmPosition;
            if (served != null)                                   // reach for the glass where it stands
            {
                // While the arm reaches, the glass stays put; holding resumes once the weight is
                // full.
                a.Held = false;
                yield return Tween(0.3f, t => body.ArmWeight = Ease(t));
                a.Held = true;
            }
            var from = body.ArmTarget;
            body.ArmWeight = 1f;
            yield return Tween(0.45f, t => body.ArmTarget = Vector3.Lerp(from, mouthHold, Ease(t)));
            yield return Tween(0.3f, t =>
            {
                float k = Ease(t);
                // The glass tips 75% of the way toward the face while the head tilts back 22
                // degrees.
                a.PropUp = Vector3.Slerp(Vector3.up, -body.transform.forward + Vector3.up * 0.25f, k * 0.75f);
                body.HeadTilt = 22f * k;
            });
            yield return Wait(0.55f);
            yield return Tween(0.3f, t =>
            {
                float k = Ease(t);
                // The return starts 0.15 of the way back from fully tipped, close to where the sip
                // left it, so the glass does not visibly jump.
                a.PropUp = Vector3.Slerp(-body.transform.forward + Vector3.up * 0.25f, Vector3.up, 0.15f + k * 0.85f);
                body.HeadTilt = 22f * (1f - k);
            });
            // The arm weight eases to 0; the glass is destroyed afterwards by Release.
            yield return Tween(0.4f, t => body.ArmWeight = 1f - Ease(t));
        }

        /// <summary>Someone accuses at the table: their arm rises toward the accused.</summary>
        IEnumerator Accuse(Actor a, int target, bool caught)
        {
            var to = ChestOf(target);
            var accused = BodyOf(target);
            if (a.Body != null)
            {
                var shoulder = a.Body.ShoulderPosition + Vector3.up * 0.1f;
                // The arm reaches 0.95 of its length along the line from a point just above the
                // shoulder to the accused's chest.
                a.Body.ArmTarget = shoulder + (to - shoulder).normalized * a.Body.ArmLength * 0.95f;
                yield return Tween(0.16f, t => { a.Body.ArmWeight = Ease(t); a.Body.Lean = -5f * Ease(t); });
            }
            yield return Wait(AccuseBeat);
            if (caught)
            {
                // the accused flinches back
                if (accused != null) StartCoroutine(Recoil(accused));
                yield return Wait(0.5f);
            }
            else
            {
                Sound(SoundBank.Pick(SoundBank.DryFire), 0.7f, 0.03f);
                if (accused != null) accused.Nod();
                yield return Wait(0.25f);
            }
            if (a.Body != null)
                yield return Tween(caught ? 0.3f : 0.55f, t => { a.Body.ArmWeight = 1 - Ease(t); a.Body.Lean = -5f * (1 - Ease(t)); });
        }

        /// <summary>
        /// The body is checked each frame because it may be destroyed while the flinch plays.
        /// </summary>
        IEnumerator Recoil(CharacterView body)
        {
            yield return Tween(0.12f, t => { if (body != null) body.HeadTilt = 14f * Ease(t); });
            yield return Wait(0.3f);
            yield return Tween(0.4f, t => { if (body != null) body.HeadTilt = 14f * (1 - Ease(t)); });
        }

        // ========================================================================
        // Shots in flight: the result of a shot (hit, miss, fall) is shown when the round
        // arrives, not when the server's event does.
        // ========================================================================

        sealed class Shot
        {
            /// <summary>
            /// -1 for a shooter not at the table (the hired gun), which ShotOrigin maps to the
            /// street point.
            /// </summary>
            public int Shooter;
            /// <summary>
            /// The time the shot was recorded, compared against ShotMemory and the eight-second
            /// kill window.
            /// </summary>
            public float Since;
            /// <summary>
            /// Set once by ShotLanded or LandLater; later WhenLanded calls then run their effect at
            /// once.
            /// </summary>
            public bool Landed;
            public bool Hit;            // already answered as a hit
            public bool Waiting;        // a fallback landing is scheduled (see WhenLanded)
            public Action OnLand;       // what happens when the round arrives
        }

        /// <summary>
        /// One player's scene state: the body, the running routine, the held prop and how it hangs,
        /// the cage, the bonds and the idle mug.
        /// </summary>
        sealed class Actor
        {
            public int Id;
            public CharacterView Body;
            /// <summary>
            /// The running scene; null when idle. Run clears it, and IsBusy reads it.
            /// </summary>
            public Coroutine Routine;
            /// <summary>
            /// The object in the hand, under the effects root; Release destroys it.
            /// </summary>
            public Transform Prop;
            /// <summary>
            /// Distance from the palm down to the prop's origin along the prop's up.
            /// </summary>
            public float Grip;
            /// <summary>
            /// The hidden tabletop card view for a drawn laid-out weapon, shown again by Release.
            /// </summary>
            public GameObject TableGun;
            /// <summary>
            /// The hand position for an actor with no body, meaning the local player, set by the
            /// scenes from the camera each frame.
            /// </summary>
            public Vector3 FreePalm;
            public Transform Cage;
            /// <summary>
            /// 0 is fully down around the seat, 1 is lifted out of view; LateUpdate maps it to
            /// height.
            /// </summary>
            public float CageDrop;
            public List<Transform> Bonds;
            /// <summary>
            /// The idle table mug, parented under the table-drinks root; MugRest is where it stands
            /// when not in hand.
            /// </summary>
            public Transform TableMug;
            public Vector3 MugRest;
            /// <summary>
            /// The idle-sip coroutine, separate from Routine, so a sip never counts as a busy
            /// scene.
            /// </summary>
            public Coroutine Sip;
            /// <summary>
            /// True while the idle sip holds the mug, closing the hand grip.
            /// </summary>
            public bool Holding;
            public float NextSip;
            /// <summary>
            /// PropUp and PropForward are the direction vectors LateUpdate uses to orient the prop.
            /// </summary>
            public Vector3 PropUp = Vector3.up;
            public Vector3 PropForward = Vector3.forward;
            /// <summary>
            /// Muzzle length in prefab units, set by Aim from MuzzleLength.
            /// </summary>
            public float Muzzle = 0.33f;
            /// <summary>
            /// False only while a body reaches for a served glass.
            /// </summary>
            public bool Held = true;
            /// <summary>
            /// True when up leads the orientation, as for drinks; false when forward does, as for
            /// guns and knives.
            /// </summary>
            public bool UpPrimary = true;
        }

        /// <summary>
        /// At most one shot per target, keyed by target id; a newer shot at the same player
        /// replaces the older record.
        /// </summary>
        readonly Dictionary<int, Shot> incoming = new Dictionary<int, Shot>();
        /// <summary>
        /// Looks whose hats are off, restored by ResetFeel; looseHats maps each look to its flying
        /// or fallen hat object.
        /// </summary>
        readonly List<CharacterLook> hatless = new List<CharacterLook>();
        readonly Dictionary<CharacterLook, GameObject> looseHats = new Dictionary<CharacterLook, GameObject>();
        /// <summary>
        /// One material per chip colour, built from the iron material on first use.
        /// </summary>
        readonly Dictionary<Color, Material> bitMaterials = new Dictionary<Color, Material>();
        static readonly Color Dust = new Color(0.55f, 0.47f, 0.37f);
        static readonly Color Wood = new Color(0.48f, 0.32f, 0.19f);
        static readonly Color PaleWood = new Color(0.7f, 0.55f, 0.36f);

        /// <summary>
        /// Records a new shot at a target, replacing any older one; negative targets are ignored.
        /// </summary>
        void Incoming(int target, int shooter)
        {
            if (target < 0) return;
            incoming[target] = new Shot { Shooter = shooter, Since = Time.time };
        }

        /// <summary>
        /// Fires the queued effects once: a missing or already landed shot does nothing.
        /// </summary>
        void ShotLanded(int target)
        {
            if (!incoming.TryGetValue(target, out var shot) || shot.Landed) return;
            shot.Landed = true;
            // The queue is taken and cleared before invoking, so an effect that calls WhenLanded
            // again cannot run twice.
            var land = shot.OnLand; shot.OnLand = null;
            land?.Invoke();
        }

        /// <summary>Run this when the round arrives. A shot that never lands still resolves,
        /// a few seconds late, so nothing ever hangs.</summary>
        void WhenLanded(Shot shot, Action effect)
        {
            if (shot.Landed) { effect(); return; }
            shot.OnLand += effect;
            // Only the first queued effect starts a fallback; later ones ride the same timer.
            if (!shot.Waiting)
            {
                shot.Waiting = true;
                StartCoroutine(LandLater(shot, 6f));
            }
        }

        /// <summary>
        /// Uses WaitForSeconds rather than Wait, so the six seconds are not scaled by Speed.
        /// </summary>
        IEnumerator LandLater(Shot shot, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if (shot.Landed) yield break;
            shot.Landed = true;
            var land = shot.OnLand; shot.OnLand = null;
            land?.Invoke();
        }

        /// <summary>
        /// The recorded shot at a target, or null when there is none or it is older than ShotMemory
        /// seconds.
        /// </summary>
        Shot ShotAt(int target)
            => target >= 0 && incoming.TryGetValue(target, out var s) && Time.time - s.Since < ShotMemory ? s : null;

        /// <summary>
        /// Attaches the outcome of each shot to its round's arrival: damage becomes a hit puff, a
        /// dodge or cover hit becomes a miss, and an elimination knocks the hat off away from the
        /// killer.
        /// </summary>
        void Feel(IReadOnlyList<GameEvent> events)
        {
            foreach (var e in events)
            {
                switch (e.Type)
                {
                    case GameEventType.Damaged:
                        if (e.Target >= 0)
                        {
                            var shot = ShotAt(e.Target);
                            if (shot != null && shot.Hit) shot = null;      // a shot already answered as a hit
                            if (shot != null)
                            {
                                // Copied into locals so the closure keeps these values after the
                                // shot record changes.
                                int t = e.Target; int s = shot.Shooter;
                                shot.Hit = true;
                                WhenLanded(shot, () => HitPuff(t, s));
                            }
                            // Someone hit the local player: the view punches toward the attacker
                            if (e.Target == table.LocalId && e.Actor >= 0 && e.Actor != e.Target && !TableInput.InStreet)
                            {
                                // Captured now, so the punch comes from where the attacker stood
                                // when hit, even if it lands later.
                                var from = ChestOf(e.Actor);
                                if (shot != null) WhenLanded(shot, () => OnPunch?.Invoke(from));
                                else OnPunch?.Invoke(from);
                            }
                        }
                        break;

                    case GameEventType.Responded:       // a dodge: the round misses
                        if (e.Card != null && e.Card.Def.Effect == CardEffect.Dodge)
                        {
                            // The dodger is the Actor; their shot's miss plays at the round's
                            // arrival, and the record is removed so a later Damaged cannot attach
                            // to it.
                            var shot = ShotAt(e.Actor);
                            if (shot != null)
                            {
                                int t = e.Actor;
                                int shooter = shot.Shooter;
                                WhenLanded(shot, () => Miss(t, shooter, false));
                                incoming.Remove(e.Actor);
                            }
                        }
                        break;

                    case GameEventType.CoverHit:
                        {
                            var shot = ShotAt(e.Actor);
                            int t = e.Actor;
                            // With no recorded shot, the shooter is unknown (-1) and the iron
                            // sparks play at once, aimed from the street point.
                            int shooter = shot?.Shooter ?? -1;
                            if (shot != null) WhenLanded(shot, () => Miss(t, shooter, true));
                            else Miss(t, shooter, true);
                            incoming.Remove(e.Actor);
                            break;
                        }

                    case GameEventType.PlayerEliminated:
                    {
                        int fallen = e.Target >= 0 ? e.Target : e.Actor;
                        if (fallen >= 0)
                        {
                            // A shot that landed more than 8 s before the elimination is taken as
                            // unrelated, and the event's Actor counts as the killer.
                            var killerShot = ShotAt(fallen);
                            if (killerShot != null && killerShot.Landed && Time.time - killerShot.Since > 8f) killerShot = null;
                            int killer = killerShot != null ? killerShot.Shooter : e.Actor;
                            // With a live shot, the hat comes off when the round arrives;
                            // otherwise immediately.
                            if (killerShot != null) WhenLanded(killerShot, () => KnockHat(fallen, killer));
                            else KnockHat(fallen, killer);
                            incoming.Remove(fallen);
                        }
                        break;
                    }

                    case GameEventType.Revived:
                        // Puts the hat back on a revived player and removes the loose copy.
                        RestoreHat(e.Target >= 0 ? e.Target : e.Actor);
                        break;
                }
            }
        }

        /// <summary>
        /// Forgets all shots in flight, restores every knocked hat and destroys the loose hat
        /// objects.
        /// </summary>
        void ResetFeel()
        {
            incoming.Clear();
            foreach (var look in hatless) if (look != null) look.RestoreHat();
            hatless.Clear();
            foreach (var hat in looseHats.Values) if (hat != null) Destroy(hat);
            looseHats.Clear();
        }

        /// <summary>Where a shot came from (no shooter: somebody out in the street).</summary>
        Vector3 ShotOrigin(int shooter)
        {
            // A shooter below zero is somebody out in the street.
            if (shooter < 0) return streetPoint;
            return ChestOf(shooter);
        }

        /// <summary>The round hits the body: a puff of dust and grit.</summary>
        void HitPuff(int target, int shooter)
        {
            // Only bodies get a puff; the local player's view and empty seats do not.
            if (BodyOf(target) == null) return;
            Vector3 chest = ChestOf(target);
            Vector3 inFrom = (chest - ShotOrigin(shooter)).normalized;
            // The puff sits 0.10 back toward the shooter from the chest, on the side the round
            // came from.
            Vector3 at = chest - inFrom * 0.10f;
            // Six dust particles at 60% alpha, sinking slightly through a negative rise, lingering
            // about 0.8 s.
            Puff(at, -inFrom + Vector3.up * 0.3f, new Color(Dust.r, Dust.g, Dust.b, 0.6f),
                6, 0.04f, 3.0f, 1.1f, 0.8f, -0.03f, 0.5f);            // settling cloud, not a rising flame
            Bits(at, -inFrom + Vector3.up * 0.4f, Dust, 5, 0.014f, 1.3f);    // a short spray of grit kicked up
        }

        /// <summary>The round misses: iron sparks, or wood splinters in front of the target.</summary>
        void Miss(int target, int shooter, bool iron)
        {
            // Nothing is drawn for a target without a body.
            if (BodyOf(target) == null) return;
            Vector3 chest = ChestOf(target);
            Vector3 inFrom = (chest - ShotOrigin(shooter)).normalized;

            if (iron)
            {
                // Sparks 0.28 in front of the chest toward the shooter and 0.12 lower, spitting
                // back toward the shooter.
                Vector3 at = chest - inFrom * 0.28f + Vector3.down * 0.12f;
                Puff(at, -inFrom, new Color(1f, 0.8f, 0.45f, 0.9f), 4, 0.03f, 2.0f, 0.8f, 0.1f, 0f, 0.8f);
                Flash(at, new Color(1f, 0.85f, 0.5f), 5f, 1.2f, 0.06f);
                Bits(at, -inFrom + Vector3.up * 0.8f, new Color(1f, 0.78f, 0.35f), 6, 0.008f, 2.2f);   // iron flecks, spit back
            }
            else
            {
                // Splinters 0.32 past the chest along the shot's line and slightly lower, in wood
                // and pale wood chips.
                Vector3 at = chest + inFrom * 0.32f + Vector3.down * 0.05f;
                Puff(at, -inFrom + Vector3.up * 0.3f, new Color(PaleWood.r, PaleWood.g, PaleWood.b, 0.5f), 5, 0.04f, 3.0f, 1.0f, 0.8f, -0.03f, 0.5f);
                Bits(at, -inFrom + Vector3.up * 0.6f, Wood, 5, 0.03f, 1.8f);
                Bits(at, -inFrom + Vector3.up * 0.6f, PaleWood, 4, 0.022f, 2.1f);
            }
        }

        // ---- the hat ----

        void KnockHat(int fallen, int killer)
        {
            if (fallen == table.LocalId && !TableInput.InStreet) return;   // your own camera has no body
            var body = BodyOf(fallen);
            if (body == null) return;
            var look = CharacterLook.On(body.gameObject);
            // A look with no hat to lose gives null, and nothing flies.
            var hat = look.KnockHatOff();
            if (hat == null) return;
            hatless.Add(look);
            looseHats[look] = hat;
            hat.transform.SetParent(FxRoot, true);

            // The hat flies away from the killer's position; with no other killer it goes forward
            // from the head, away from a point behind it.
            Vector3 away = killer >= 0 && killer != fallen
                ? ShotOrigin(killer)
                : body.HeadPosition - body.transform.forward;
            // Only the horizontal part of the direction; when it is near zero the body's backward
            // direction is used.
            Vector3 dir = Vector3.ProjectOnPlane(hat.transform.position - away, Vector3.up).normalized;
            if (dir.sqrMagnitude < 0.01f) dir = -body.transform.forward;
            if (!TableInput.InStreet)
            {
                // At the table the hat flies mostly toward the table middle
                var toward = Vector3.ProjectOnPlane(hat.transform.position - table.Layout.transform.position, Vector3.up).normalized;
                // At the table the throw is 75% toward the table middle and 25% away from the
                // shot, renormalized.
                if (toward.sqrMagnitude > 0.01f) dir = (toward * 0.75f + dir * 0.25f).normalized;
            }
            // Hats fall to the body's feet in the street and to the table layout's level indoors.
            float floorY = TableInput.InStreet ? body.transform.position.y : table.Layout.transform.position.y;
            StartCoroutine(FlyHat(hat.transform, dir, floorY));
        }

        void RestoreHat(int playerId)
        {
            // Nothing happens unless the body has a look whose hat is actually off.
            var body = BodyOf(playerId);
            var look = body != null ? body.GetComponent<CharacterLook>() : null;
            if (look == null || !look.HatOff) return;
            look.RestoreHat();
            hatless.Remove(look);
            if (looseHats.TryGetValue(look, out var hat) && hat != null) Destroy(hat);
            looseHats.Remove(look);
        }

        /// <summary>
        /// The hat flies out and up away from the shot, tumbling end over end, then falls and
        /// settles flat where it lands.
        /// </summary>
        IEnumerator FlyHat(Transform hat, Vector3 away, float floorY)
        {
            // Half the hat's height, from its first renderer's bounds with a 0.03 floor, so the
            // hat settles resting on its brim rather than half sunk.
            float half = 0.06f;
            var renderers = hat.GetComponentsInChildren<Renderer>();
            if (renderers.Length > 0) half = Mathf.Max(0.03f, renderers[0].bounds.extents.y);

            // Launch velocity of 1.7 to 2.2 outward plus 2.8 to 3.4 upward, against a gravity of
            // 16.
            var v = away * UnityEngine.Random.Range(1.7f, 2.2f) + Vector3.up * UnityEngine.Random.Range(2.8f, 3.4f);
            var axis = Vector3.Cross(Vector3.up, away).normalized;   // tumbles end over end
            if (axis.sqrMagnitude < 0.01f) axis = Vector3.right;
            // Tumble rate in degrees per second; times dt gives the per-frame turn.
            float spin = UnityEngine.Random.Range(630f, 930f);
            const float gravity = 16f;

            float lifetime = 5f;
            float t = 0f;
            while (t < lifetime && hat != null)
            {
                // Steps run at 0.45 of real time for the first 0.3 s, so the launch is seen in
                // slow motion.
                float dt = Time.deltaTime * (t < SlowMoSeconds ? SlowMoRate : 1f);    // a slow-motion start
                v += Vector3.down * gravity * dt;
                var from = hat.position;
                var to = from + v * dt;
                // The floor is tested only while falling, so a hat launched from below the floor's
                // level is not caught on the way up.
                if (v.y < 0f && Land(from, to, floorY + half, out Vector3 point, out Vector3 normal))
                {
                    // Settles just under half a height above the contact, so it rests on the
                    // floor.
                    yield return Settle(hat, point + normal * (half - 0.005f), normal);
                    yield break;
                }
                hat.position = to;
                hat.rotation = Quaternion.AngleAxis(spin * dt, axis) * hat.rotation;
                yield return null;
                // t advances in real time even during the slow start, so the slow motion ends 0.3
                // s after the knock; the hat is left in place after five seconds.
                t += Time.deltaTime;
            }
        }

        /// <summary>Where the falling hat meets the floor plane.</summary>
        static bool Land(Vector3 from, Vector3 to, float floorY, out Vector3 point, out Vector3 normal)
        {
            // Flat floor only: a step whose end dips below floorY lands at that end's x and z,
            // always with an up normal.
            point = to; normal = Vector3.up;
            if (to.y > floorY) return false;                  // still above the floor
            point = new Vector3(to.x, floorY, to.z);
            return true;
        }

        /// <summary>Finishes the flight: the hat settles flat, with a small thump of dust.</summary>
        IEnumerator Settle(Transform hat, Vector3 at, Vector3 normal)
        {
            Vector3 up = UnityEngine.Random.value < 0.3f ? -normal : normal;          // sometimes it lands upside down
            // The hat keeps its heading, projected flat; when facing straight up or down, its
            // right vector is used instead.
            var flat = Vector3.ProjectOnPlane(hat.forward, normal);
            if (flat.sqrMagnitude < 0.01f) flat = Vector3.ProjectOnPlane(hat.right, normal);
            var fromRot = hat.rotation;
            var toRot = Quaternion.LookRotation(flat.normalized, up);
            var fromPos = hat.position;
            for (float t = 0; t < 0.22f && hat != null; t += Time.deltaTime)
            {
                float k = t / 0.22f;
                hat.rotation = Quaternion.Slerp(fromRot, toRot, Mathf.SmoothStep(0f, 1f, k));
                // A small 0.035 hop while it turns flat over 0.22 s.
                hat.position = Vector3.Lerp(fromPos, at, k) + normal * Mathf.Sin(k * Mathf.PI) * 0.035f;
                yield return null;
            }
            if (hat == null) yield break;
            hat.SetPositionAndRotation(at, toRot);
            // A settling thump of dust where it rests.
            Puff(at, Vector3.up, new Color(Dust.r, Dust.g, Dust.b, 0.45f), 5, 0.04f, 3.0f, 0.5f, 0.7f, -0.02f, 1.2f);
        }

        /// <summary>
        /// A few chunks flung from a strike: small opaque cubes tumbling away and falling, shrinking out.
        /// </summary>
        void Bits(Vector3 at, Vector3 dir, Color color, int count, float size, float speed)
        {
            // With no iron material, no chips are drawn.
            var mat = BitMaterial(color);
            if (mat == null) return;
            dir = dir.normalized;
            for (int i = 0; i < count; i++)
            {
                // Primitive cubes with their colliders removed and shadows off, under the effects
                // root.
                var bit = GameObject.CreatePrimitive(PrimitiveType.Cube);
                bit.name = "Bit";
                Destroy(bit.GetComponent<Collider>());
                var mr = bit.GetComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                bit.transform.SetParent(FxRoot, false);
                bit.transform.position = at + UnityEngine.Random.insideUnitSphere * 0.03f;
                bit.transform.rotation = UnityEngine.Random.rotation;
                float length = size * UnityEngine.Random.Range(1.4f, 3.0f);   // chips are flat and a little long
                bit.transform.localScale = new Vector3(size * 0.3f, size * 0.3f, length);
                // Scattered up to 0.6 around the direction, at 0.6 to 1.15 of the speed.
                Vector3 v = (dir + UnityEngine.Random.insideUnitSphere * 0.6f).normalized * speed * UnityEngine.Random.Range(0.6f, 1.15f);
                StartCoroutine(FlyBit(bit.transform, v, UnityEngine.Random.onUnitSphere, UnityEngine.Random.Range(500f, 1100f)));
            }
        }

        IEnumerator FlyBit(Transform bit, Vector3 v, Vector3 axis, float spin)
        {
            // Gravity 9 and air drag 1.5 per second; each chip lives 1.1 s of game time.
            const float gravity = 9f, air = 1.5f;
            Vector3 scale = bit.localScale;
            float life = 1.1f, t = 0f;
            while (t < life && bit != null)
            {
                float dt = Time.deltaTime;
                v += Vector3.down * gravity * dt;
                // Velocity loses 1.5 per second of itself: about 2.5% per frame at 60 frames per
                // second.
                v *= 1f - air * dt;
                bit.position += v * dt;
                bit.rotation = Quaternion.AngleAxis(spin * dt, axis) * bit.rotation;
                // Over the last 0.35 of the 1.1 s, scale falls linearly to zero.
                if (t > life - 0.35f) bit.localScale = scale * ((life - t) / 0.35f);       // shrink out
                yield return null;
                t += Time.deltaTime;
            }
            if (bit != null) Destroy(bit.gameObject);
        }

        Material BitMaterial(Color color)
        {
            // A copy of the iron material per colour, cached, with its texture removed and a
            // matte, non-metallic finish, so the chip reads as flat colour.
            if (bitMaterials.TryGetValue(color, out var cached)) return cached;
            if (ironMaterial == null) return null;
            cached = new Material(ironMaterial) { name = "Bit" };
            if (cached.HasProperty("_BaseColor")) cached.SetColor("_BaseColor", color);
            if (cached.HasProperty("_Color")) cached.SetColor("_Color", color);
            // Clearing the base map leaves only the tint.
            if (cached.HasProperty("_BaseMap")) cached.SetTexture("_BaseMap", null);
            if (cached.HasProperty("_Metallic")) cached.SetFloat("_Metallic", 0f);
            if (cached.HasProperty("_Smoothness")) cached.SetFloat("_Smoothness", 0.15f);
            bitMaterials[color] = cached;
            return cached;
        }

        // ---- the Gatling ------------------------------

        /// <summary>The gatling miniature rises from the table in front of the shooter's seat, turns to
        /// each target in turn and fires three rounds at each; without the miniature it is a revolver volley.</summary>
        IEnumerator Gatling(Actor a, int[] targets)
        {
            // No targets, no scene.
            if (targets.Length == 0) yield break;
            // Without a gatling miniature in the library, the whole volley is a revolver sweep.
            if (weaponLibrary == null || !weaponLibrary.TryGet("volley", out var entry) || entry.prefab == null)
            {
                yield return Shoot(a, targets);
                yield break;
            }

            foreach (var t in targets) Incoming(t, a.Id);
            var tablePos = table.Layout.transform.position;
            // The horizontal direction from the table centre to the shooter's seat.
            var seatSide = Vector3.ProjectOnPlane(SeatOf(a.Id).position - tablePos, Vector3.up).normalized;
            // 0.5 toward the local player's seat, 0.62 toward others', set on the tabletop.
            var spot = tablePos + seatSide * (IsLocal(a.Id) ? 0.5f : 0.62f);
            spot.y = tablePos.y + TableTop;
            // Faces the table centre at first, then turns toward each target.
            var gun = Instantiate(entry.prefab, spot, Quaternion.LookRotation(-seatSide), FxRoot).transform;
            foreach (var c in gun.GetComponentsInChildren<Collider>(true)) Destroy(c);   // pure presentation
            gun.localScale = Vector3.zero;                        // grows out of the table
            // Either child may be missing; Spin skips a missing part, and a missing barrel bundle
            // puts the muzzle 0.25 ahead of the gun.
            var barrels = gun.Find("Barrels");
            var crank = gun.Find("Crank");
            float spinB = 0f;                                     // barrel bundle
            float spinC = 0f;                                     // crank
            float rate = 0f;                                      // degrees/second

            // Turns the crank at the full rate and the barrels at half; rate is in degrees per
            // second.
            void Spin()
            {
                if (gun == null) return;
                spinC += rate * Time.deltaTime;
                spinB += rate * Time.deltaTime * 0.5f;
                if (barrels != null) barrels.localRotation = Quaternion.AngleAxis(spinB, Vector3.forward);
                if (crank != null) crank.localRotation = Quaternion.AngleAxis(spinC, Vector3.right);
            }

            // Grows from zero to GatlingScale over 0.3 s.
            yield return Tween(0.3f, k => { if (gun != null) gun.localScale = Vector3.one * GatlingScale * Mathf.SmoothStep(0f, 1f, k); });
            OnShake?.Invoke(IsLocal(a.Id) ? 0.15f : 0.05f);

            foreach (var targetId in targets)
            {
                if (gun == null) yield break;
                var from = gun.rotation;
                var toward = Vector3.ProjectOnPlane(ChestOf(targetId) - gun.position, Vector3.up);
                // Only horizontal turning; a target straight above or below keeps the current
                // heading.
                var to = toward.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(toward) : from;
                yield return Tween(0.24f, k =>
                {
                    if (gun == null) return;
                    // The rate eases up toward 540 degrees per second while the gun turns.
                    rate = Mathf.Lerp(rate, 540f, k);             // winding up while it turns
                    gun.rotation = Quaternion.Slerp(from, to, Ease(k));
                    Spin();
                });
                // Three rounds per target; the loop stops if the gun is destroyed, for example by
                // a skip.
                for (int round = 0; round < 3 && gun != null; round++)
                {
                    rate = 900f;                                  // at speed
                    // The round leaves 0.64 along the barrel bundle's local z.
                    Vector3 muzzle = barrels != null ? barrels.TransformPoint(new Vector3(0f, 0f, 0.64f)) : gun.position + gun.forward * 0.25f;
                    Vector3 sDir = (ChestOf(targetId) - muzzle).normalized;
                    GunSmoke(muzzle, sDir, IsLocal(a.Id) ? 0.55f : 0.8f);
                    Flash(muzzle, new Color(1f, 0.75f, 0.4f), 5f, 2f, 0.05f);
                    // The first round of each burst is loudest; the next two are softer.
                    Sound(Gunshot, round == 0 ? 0.85f : 0.55f, 0.12f);
                    OnShake?.Invoke(IsLocal(a.Id) ? 0.3f : targetId == table.LocalId ? 0.3f : 0.12f);
                    if (round == 0) ShotLanded(targetId);            // the volley lands on the first round
                    float spun = Time.time + 0.09f / Speed;       // a round roughly every 90 ms
                    while (Time.time < spun) { Spin(); yield return null; }
                }
            }
            // The barrels spin down over 0.45 s.
            yield return Tween(0.45f, k => { rate = Mathf.Lerp(900f, 0f, k); if (gun != null) Spin(); });
            // The gun may be gone after the spin-down; otherwise it shrinks back into the table
            // and is destroyed.
            if (gun == null) yield break;
            yield return Tween(0.25f, k => { if (gun != null) gun.localScale = Vector3.one * GatlingScale * (1f - Mathf.SmoothStep(0f, 1f, k)); });
            if (gun != null) Destroy(gun.gameObject);
        }

        /// <summary>Shows the cracked overlay on each laid-out Cover with one covering left.</summary>
        void SyncCovers()
        {
            // Walks every player's equipment each time, so the overlay follows the cover count
            // even without events.
            var view = table.View;
            if (view == null) return;
            for (int i = 0; i < view.Players.Count; i++)
                if (view.Players[i].Equipment != null)
                    foreach (var c in view.Players[i].Equipment)
                        if (c.Def.Effect == CardEffect.Barrel)
                            ShowCracked(table.ViewOf(c.Uid), view.Players[i].CoverLeft == 1);
        }

        /// <summary>Toggles the card's "Cracked" child, hiding the intact mesh beneath it while it shows.</summary>
        static void ShowCracked(CardView view, bool cracked)
        {
            // Toggles the first child named Cracked; its parent's mesh renderer is hidden while
            // the crack shows and shown again when it does not.
            if (view == null) return;
            foreach (var t in view.GetComponentsInChildren<Transform>(true))
                if (t.name == "Cracked")
                {
                    if (t.gameObject.activeSelf != cracked) t.gameObject.SetActive(cracked);
                    var carrier = t.parent != null ? t.parent.GetComponent<MeshRenderer>() : null;
                    // The comparison avoids setting enabled when it already has the right value.
                    if (carrier != null && carrier.enabled == cracked) carrier.enabled = !cracked;
                    break;
                }
        }

        // ---- smoke and fire -----------------------------------------------

        /// <summary>
        /// The soft smoke material: a runtime copy of Resources/FX/SoftPuff with a generated puff texture.
        /// Null (and a warning once) when the resource is missing.
        /// </summary>
        static Material PuffMaterial
        {
            // Returns the cached copy, or null once a load has failed; the failure is warned about
            // only once.
            get
            {
                if (puffMaterial != null || puffMissing) return puffMaterial;
                var mat = Resources.Load<Material>("FX/SoftPuff");
                if (mat == null)
                {
                    puffMissing = true;
                    Debug.LogWarning("[QuaviVex] Resources/FX/SoftPuff missing: old smoke");
                    return null;
                }
                puffMaterial = new Material(mat) { name = "SoftPuff (runtime)" };   // leave the Resource's own asset alone
                var tex = PuffTexture();
                puffMaterial.mainTexture = tex;
                if (puffMaterial.HasProperty("_BaseMap")) puffMaterial.SetTexture("_BaseMap", tex);
                return puffMaterial;
            }
        }

        /// <summary>
        /// The soft round smoke texture: value noise in a smooth falloff, near-white with its
        /// softness in alpha so any particle color tints it.
        /// </summary>
        static Texture2D PuffTexture()
        {
            // A 64-pixel square texture with mipmaps and clamped edges, built once together with
            // the material.
            const int res = 64;
            var tex = new Texture2D(res, res, TextureFormat.RGBA32, true) { name = "SoftPuff", wrapMode = TextureWrapMode.Clamp };
            var px = new Color32[res * res];
            for (int y = 0; y < res; y++)
            for (int x = 0; x < res; x++)
            {
                // Pixel centres mapped to -1..1, so r is the distance from the centre.
                float nx = (x + 0.5f) / res * 2f - 1f, ny = (y + 0.5f) / res * 2f - 1f;
                float r = Mathf.Sqrt(nx * nx + ny * ny);
                float noise = Mathf.PerlinNoise(x * 0.11f + 3.1f, y * 0.11f + 7.3f) * 0.6f
                            + Mathf.PerlinNoise(x * 0.27f,      y * 0.27f + 1.7f) * 0.4f;    // edges warp like drifting smoke
                // The radius where alpha reaches zero wobbles between 1/0.85 and 1/1.2 of the
                // half-width as the noise varies.
                float fall = Mathf.Clamp01(1f - r * (0.85f + 0.35f * noise));
                float falloff = fall * fall * (3f - 2f * fall);                 // smoothstep: no hard silhouette
                // Grey runs from 215 to 255 with the noise, so the tint colours it almost fully.
                byte grey = (byte)(215 + 40f * noise);
                px[y * res + x] = new Color32(grey, grey, grey, (byte)(255f * falloff * (0.75f + 0.25f * noise)));
            }
            tex.SetPixels32(px);
            // Builds mipmaps and makes the texture non-readable, releasing its CPU copy.
            tex.Apply(true, true);
            return tex;
        }

        /// <summary>
        /// One puff: particles spawned in `dir` with a little spread, growing, slowed down hard by drag,
        /// fading out over their life.
        /// </summary>
        void Puff(Vector3 at, Vector3 dir, Color color, int count, float size, float grow,
                  float speed, float life, float rise, float spread = 0.5f)
        {
            // No puff at all without the smoke material; callers that need a fallback check
            // PuffMaterial first.
            var material = PuffMaterial;
            if (material == null) return;
            var go = new GameObject("Puff");
            go.transform.SetParent(FxRoot, false);
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);   // authoring default is looping
            var main = ps.main;
            main.loop = false; main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = -rise;                   // smoke rises
            main.maxParticles = Mathf.Max(8, count);
            main.startSpeed = 0f;                           // every particle is emitted by hand below
            main.duration = 0.1f;
            // Emission and shape are off; every particle is emitted by hand below, with its own
            // position and speed.
            var em = ps.emission; em.enabled = false;
            var shape = ps.shape; shape.enabled = false;
            var lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            // Limit and dampen at 0 leave only drag acting on speed.
            lim.limit = 0f; lim.dampen = 0f;
            lim.drag = 3.5f;                                // the drag eats the push: the puff lingers
            lim.multiplyDragByParticleSize = false;
            lim.multiplyDragByParticleVelocity = false;
            var sizeOverLife = ps.sizeOverLifetime; sizeOverLife.enabled = true;
            // Size over life multiplies the start size: 1/grow at birth, so with grow 3 a particle
            // starts at a third of its start size, about size, then grows to full.
            sizeOverLife.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 1f / grow), new Keyframe(0.35f, 0.75f), new Keyframe(1f, 1f)));
            var col = ps.colorOverLifetime; col.enabled = true;
            var grad = new Gradient();
            // Alpha fades from 1 to 0.7 by 40% of life, then to 0; colour stays white so the start
            // colour shows through.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.7f, 0.4f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var rm = ps.GetComponent<ParticleSystemRenderer>();
            rm.sharedMaterial = material;
            rm.renderMode = ParticleSystemRenderMode.Billboard;
            rm.shadowCastingMode = ShadowCastingMode.Off;
            rm.receiveShadows = false;
            rm.sortMode = ParticleSystemSortMode.Distance;
            ps.Play();
            // A zero direction falls back to up.
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.up;
            var ep = new ParticleSystem.EmitParams();
            for (int i = 0; i < count; i++)
            {
                ep.position = at + UnityEngine.Random.insideUnitSphere * size * 0.3f;
                // Each particle's speed is 0.4 to 1.1 of the given speed, scattered by spread
                // around dir.
                ep.velocity = (dir + UnityEngine.Random.insideUnitSphere * spread).normalized * speed * UnityEngine.Random.Range(0.4f, 1.1f);
                ep.startSize = size * grow * UnityEngine.Random.Range(0.75f, 1.25f);
                ep.startLifetime = life * UnityEngine.Random.Range(0.7f, 1.2f);
                ep.rotation = UnityEngine.Random.Range(0f, 360f);
                ep.angularVelocity = UnityEngine.Random.Range(-60f, 60f);
                // A touch of scatter on the tint
                Color tint = color;
                tint.r *= UnityEngine.Random.Range(0.9f, 1.08f);
                tint.g *= UnityEngine.Random.Range(0.9f, 1.08f);
                tint.b *= UnityEngine.Random.Range(0.9f, 1.08f);
                ep.startColor = tint;
                ps.Emit(ep, 1);
            }
            // Longest particle life is 1.2 times life, so 1.3 times plus 0.3 s outlives it.
            Destroy(go, life * 1.3f + 0.3f);
        }

        /// <summary>Smoke off a blown-out candle; nothing when the smoke material is missing.</summary>
        public void CandleSmoke(Vector3 at)
        {
            // Five tiny grey puffs drifting up, lingering about 1.5 s.
            if (PuffMaterial == null) return;
            Puff(at, Vector3.up, new Color(0.7f, 0.68f, 0.65f, 0.45f),
                5, 0.012f, 3.2f, 0.12f, 1.5f, 0.08f, 0.25f);
        }

        /// <summary>The shot's smoke: a warm flash puff, then a grey cloud along the round's way.
        /// Falls back to the muzzle effect prefab when the smoke material is missing.</summary>
        void GunSmoke(Vector3 muzzle, Vector3 dir, float k)
        {
            // Without the smoke material, the muzzle effect prefab plays instead, scaled by k.
            if (PuffMaterial == null)
            {
                Burst(muzzleFxPrefab, muzzle, Quaternion.LookRotation(dir), 0.6f * k, 2f);
                return;
            }
            // A brief warm flash of three particles, then nine grey ones drifting along the shot,
            // lingering about 1.6 s.
            Puff(muzzle, dir, new Color(1f, 0.82f, 0.5f, 0.95f),      // the warm flash
                3, 0.05f * k, 2.2f, 0.6f * k, 0.09f, 0f, 0.3f);
            Puff(muzzle + dir * 0.03f * k, dir, new Color(0.62f, 0.6f, 0.57f, 0.5f),
                9, 0.05f * k, 4.5f, 2.4f * k, 1.6f, 0.06f, 0.35f);
        }

        // ---- the luck spin -----------------------

        /// <summary>The cylinder spin: six chambers spin and settle under the hammer; chambers past the
        /// lucky count show brass, the others are dark.</summary>
        public void PreviewSpin(int chamber, int luckyChambers)
            => StartCoroutine(SpinCylinder(chamber, luckyChambers, chamber <= luckyChambers));

        /// <summary>Sideways offset of a spin among those in the air at once.</summary>
        float SpinOffset(Transform anchor)
        {
            // Spreads spins evenly around zero: with three in the air the offsets are -0.3, 0 and
            // 0.3; a spin not in the list gets 0.
            spins.RemoveAll(s => s == null);
            int index = spins.IndexOf(anchor);
            if (index >= 0) return (index - (spins.Count - 1) * 0.5f) * SpinSpacing;
            return 0f;
        }

        /// <summary>
        /// Destroys every spin on screen; used by SkipAll, since spins live outside the effects
        /// root.
        /// </summary>
        void ClearSpins()
        {
            foreach (var s in spins)
                if (s != null) Destroy(s.gameObject);
            spins.Clear();
        }

        /// <summary>
        /// Builds a floating drum, waits behind any spins already shown, spins it down to the
        /// chamber with ticks, then swells if lucky or rattles if not before removing itself.
        /// </summary>
        IEnumerator SpinCylinder(int chamber, int luckyChambers, bool lucky)
        {
            // Falls back to the main camera when none is assigned.
            var cam = viewCamera != null ? viewCamera.transform : Camera.main.transform;
            var spin = new GameObject("Cylinder").transform;
            // The spin floats 0.42 of the way from just above the reveal point
            // toward the camera.
            var center = Vector3.Lerp(table.Layout.RevealCenterPose().position + Vector3.up * 0.12f, cam.position, 0.42f);
            // Faces away from the camera, so the drum's front is toward the view.
            spin.SetPositionAndRotation(center, Quaternion.LookRotation(center - cam.position, Vector3.up));
            var side = spin.right;                                // across the view
            spins.RemoveAll(s => s == null);
            int queued = spins.Count;                             // beside any other spin still in flight
            spins.Add(spin);
            float shift = SpinOffset(spin);
            void Lay(Vector3 extra)
            {
                // Exponential smoothing toward the current offset at rate 10 per second: about 15%
                // of the gap per frame at 60 frames per second.
                shift = Mathf.Lerp(shift, SpinOffset(spin), 1f - Mathf.Exp(-10f * Time.deltaTime));   // slides over as others come and go
                spin.position = center + side * shift + extra;
            }
            Lay(Vector3.zero);
            // Without the iron material, a plain lit material is made from the pipeline's Lit
            // shader.
            var iron = ironMaterial != null ? ironMaterial : new Material(Shader.Find("Universal Render Pipeline/Lit"));
            var brass = new Material(iron);
            // These copies are destroyed at the end of the spin.
            brass.SetColor("_BaseColor", new Color(0.85f, 0.62f, 0.25f));
            brass.SetFloat("_Metallic", 0.9f);                    // brass
            var loaded = new Material(iron);
            loaded.SetColor("_BaseColor", new Color(0.03f, 0.03f, 0.03f));
            var spent = new Material(iron);
            spent.SetColor("_BaseColor", new Color(0.8f, 0.1f, 0.08f));

            // The drum: the cylinder miniature, or a stylized six-chamber fallback when the prefab is not wired
            var drum = new GameObject("Drum").transform;
            drum.SetParent(spin, false);
            if (cylinderPrefab != null)
            {
                var mini = Instantiate(cylinderPrefab, drum, false).transform;
                mini.localScale = Vector3.one * 1.3f;
                for (int ch = 0; ch < 6; ch++)    // one round per chamber: shown past the lucky count
                {
                    var round = mini.Find($"Round_{ch + 1}");
                    // With a lucky count of 2, chambers 3 to 6 show their rounds and 1 and 2 are
                    // empty.
                    if (round != null) round.gameObject.SetActive(ch + 1 > luckyChambers);
                }
            }
            else
            {
                Piece(PrimitiveType.Cylinder, drum, Vector3.zero, new Vector3(0.17f, 0.03f, 0.17f), iron);
                for (int chamber_index = 0; chamber_index < 6; chamber_index++)
                {
                    float angle = chamber_index * Mathf.PI * 2f / 6f;
                    var at = new Vector3(Mathf.Sin(angle), Mathf.Cos(angle), 0f) * 0.052f + new Vector3(0f, 0f, -0.031f);
                    // The same rule in the fallback drum: chambers past the lucky count are brass,
                    // the others dark.
                    bool lit = chamber_index + 1 > luckyChambers;
                    Piece(PrimitiveType.Cylinder, drum, at, new Vector3(0.036f, 0.002f, 0.036f), lit ? brass : loaded);
                }
            }
            // A small red block above the drum marks the chamber under the hammer.
            Piece(PrimitiveType.Cube, spin, new Vector3(0f, cylinderPrefab != null ? 0.128f : 0.1f, -0.04f),
                new Vector3(0.028f, 0.028f, 0.012f), spent);   // hammer, above the drum

            // Four full turns plus 60 degrees per chamber past the first: chamber 3 ends at 1440 +
            // 120 = 1560 degrees.
            float target = 360f * 4 + (chamber - 1) * 360f / 6f;
            int lastClick = 0;
            float lastClickAt = -1f;
            const float spinTime = 1.3f;
            // Waits 0.3 s per spin already queued, so later spins start once earlier ones have
            // begun.
            for (float t = 0f; t < SpinStagger * queued; t += Time.deltaTime) { Lay(Vector3.zero); yield return null; }  // the ones ahead are read first
            for (float t = 0f; t < spinTime; t += Time.deltaTime)
            {
                Lay(Vector3.zero);
                // Cubic ease-out over 1.3 s of game time, fast at first and settling into place.
                float k = 1 - Mathf.Pow(1 - t / spinTime, 3);      // spin down into place
                drum.localRotation = Quaternion.Euler(0f, 0f, target * k);
                int click = Mathf.FloorToInt(target * k / 60f);    // a chamber coming up under the hammer
                // Ticks are spaced at least 45 ms apart, so a fast spin does not stack clicks;
                // volume rises from 0.35 to 0.6 as it slows.
                if (click != lastClick && t - lastClickAt >= 0.045f)
                {
                    lastClickAt = t;
                    Sound(SoundBank.Pick(SoundBank.Tick), 0.35f + 0.25f * k, 0.05f);
                }
                lastClick = click;
                yield return null;
            }
            drum.localRotation = Quaternion.Euler(0f, 0f, target);
            // Lucky ends with a dry click, unlucky with a cocking hammer.
            Sound(SoundBank.Pick(lucky ? SoundBank.DryFire : SoundBank.Cock), 0.8f, 0.03f);

            // Lucky: a small swell; unlucky: a short rattle
            for (float t = 0f; t < 0.9f; t += Time.deltaTime)
            {
                // Lucky swells up to 15% larger over 0.9 s; unlucky rattles sideways up to 0.006,
                // dying away.
                spin.localScale = Vector3.one * (lucky ? 1f + 0.15f * Mathf.Sin(t / 0.9f * Mathf.PI) : 1f);
                Lay(lucky ? Vector3.zero : side * Mathf.Sin(t * 60f) * 0.006f * (1f - t / 0.9f));
                yield return null;
            }

            // The spin is removed so the rest slide over, and its runtime materials are freed.
            spins.Remove(spin);
            Destroy(spin.gameObject);
            Destroy(brass);
            Destroy(loaded);
            Destroy(spent);
        }

        /// <summary>
        /// A collider-free primitive turned 90 degrees about x, so a cylinder's axis lies along the
        /// parent's z, for drums and chambers seen face on.
        /// </summary>
        internal static GameObject Piece(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale, Material m)
        {
            var go = GameObject.CreatePrimitive(type);
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = m;
            return go;
        }

        /// <summary>
        /// 0 keeps the cage on the floor; 1 lifts it 2.6 above, out of view.
        /// </summary>
        static float CageHeight(float drop) => drop * 2.6f;

        // ---- table drinks, blackout, hand grips ----

        void Update()
        {
            // The cover overlay sync runs on its own 0.4-second timer.
            if (table != null && Time.time >= nextCoverSync) { nextCoverSync = Time.time + 0.4f; SyncCovers(); }
            var view = table != null ? table.View : null;
            // Idle mugs appear only at the table, outside character selection.
            bool seated = view != null && view.Phase != Phase.CharacterSelection && !TableInput.InStreet;

            // Players who should have a mug this frame; the rest lose theirs below.
            var withMug = new HashSet<int>();
            if (tableMugs && seated && mugPrefab != null)
            {
                for (int id = 0; id < view.Players.Count; id++)
                {
                    // Only other living players with a body get a mug.
                    if (IsLocal(id) || !view.Players[id].IsAlive || BodyOf(id) == null) continue;
                    withMug.Add(id);
                    var actor = Get(id);
                    if (actor.TableMug == null)
                    {
                        if (drinksRoot == null) drinksRoot = new GameObject("Table drinks").transform;
                        var mugGo = Instantiate(mugPrefab, drinksRoot);
                        mugGo.name = "TableMug_" + id;
                        mugGo.transform.localScale = Vector3.one * mugScale;
                        foreach (var c in mugGo.GetComponentsInChildren<Collider>()) Destroy(c);
                        actor.TableMug = mugGo.transform;
                        actor.NextSip = Time.time + UnityEngine.Random.Range(6f, 30f);   // not everyone at once
                    }
                    var body = actor.Body;
                    var inward = Vector3.ProjectOnPlane(body.transform.forward, Vector3.up).normalized;
                    var sideways = Vector3.Cross(Vector3.up, inward);
                    // The mug stands 0.44 in front of the body and 0.32 to its side, on the
                    // tabletop.
                    var rest = body.transform.position + inward * 0.44f + sideways * 0.32f;
                    rest.y = table.Layout.transform.position.y + TableTop;
                    actor.MugRest = rest;
                    // While a sip runs, the sip moves the mug; otherwise it is pinned to its rest
                    // spot each frame.
                    if (actor.Sip == null)
                    {
                        actor.TableMug.SetPositionAndRotation(rest, Quaternion.LookRotation(-sideways, Vector3.up));
                        // A sip starts only when the player is idle, the time has come, they are
                        // not jailed and the arm is fully at rest.
                        if (actor.Routine == null && Time.time >= actor.NextSip && !Jailed(id) && body.ArmWeight <= 0.001f)
                            actor.Sip = StartCoroutine(IdleSip(actor));
                    }
                }
            }
            // Mugs of players who no longer qualify, such as the dead, are removed along with any
            // sip in progress.
            foreach (var actor in actors.Values)
                if (!withMug.Contains(actor.Id) && actor.TableMug != null)
                {
                    if (actor.Sip != null) { StopCoroutine(actor.Sip); actor.Sip = null; }
                    Destroy(actor.TableMug.gameObject);
                    actor.TableMug = null;
                }

            // A blackout holds while the view names someone behind it and the game is not over.
            UpdateBlackout(view != null && view.BlackoutBy >= 0 && view.Phase != Phase.GameOver);

            // The right hand closes while it holds something and opens again after
            foreach (var actor in actors.Values)
                if (actor.Body != null)
                {
                    // The hand closes while holding the mug or a prop that follows the hand, and
                    // opens again, reaching either end in about a sixth of a second.
                    bool reaching = actor.Holding || (actor.Prop != null && actor.Held);
                    actor.Body.RightGrip = Mathf.MoveTowards(actor.Body.RightGrip, reaching ? 1f : 0f, Time.deltaTime * 6f);
                }
        }

        /// <summary>The blackout: the saloon's lights dim toward dark while it holds, then come back.
        /// Seat spotlights, effect flashes and flickering flames are left alone.</summary>
        void UpdateBlackout(bool dark)
        {
            // Darkening takes 0.4 s and recovering about 0.83 s.
            darkness = Mathf.MoveTowards(darkness, dark ? 1f : 0f, Time.deltaTime * (dark ? 2.5f : 1.2f));
            // On the first step away from fully lit, the lights to dim are chosen once and their
            // intensities captured.
            if (darkness > 0f && dimmed == null)
            {
                dimmed = new List<(Light, float)>();
                var saloon = UnityEngine.Object.FindAnyObjectByType<SaloonLife>();
                foreach (var l in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude))
                {
                    if (l.transform.root.name == "Seat spotlights") continue;    // the seat pools stay lit
                    if (fxRoot != null && l.transform.IsChildOf(fxRoot)) continue;   // a gun's muzzle flash is not a saloon light
                    if (saloon != null && saloon.Flickers(l)) continue;
                    // The lamp is recorded at its Start intensity rather than its current one, so
                    // a flicker in progress is not baked into the restore value.
                    dimmed.Add((l, l == lampLight ? lampIntensity : l.intensity));
                }
                ambientBefore = RenderSettings.ambientIntensity;
            }
            if (dimmed == null) return;
            // At full darkness lights fall to 15% and flames follow the same scale.
            float strength = Mathf.Lerp(1f, 0.15f, Mathf.SmoothStep(0f, 1f, darkness));
            SaloonLife.FlameScale = strength;
            foreach (var (light, was) in dimmed)
                if (light != null) light.intensity = was * strength;
            // Ambient light falls to 35% at full darkness.
            RenderSettings.ambientIntensity = ambientBefore * Mathf.Lerp(1f, 0.35f, darkness);
            // Once fully lit again, every light and the ambient level are restored exactly and the
            // snapshot is dropped.
            if (darkness <= 0f)
            {
                foreach (var (light, was) in dimmed)
                    if (light != null) light.intensity = was;
                RenderSettings.ambientIntensity = ambientBefore;
                SaloonLife.FlameScale = 1f;
                dimmed = null;
            }
        }

        /// <summary>
        /// The arm reaches for the mug, lifts it, tips it 55 degrees while the head tilts, then
        /// returns it; the next sip is 18 to 45 s later.
        /// </summary>
        IEnumerator IdleSip(Actor a)
        {
            var body = a.Body;
            var mug = a.TableMug;
            float grip = MugGrip * mugScale;
            var facing = body.transform.forward;
            var mouthHold = body.MouthPosition + facing * 0.16f - body.transform.up * 0.05f;
            // The hand's grip point on the mug, with the mug hanging grip below the palm.
            var handle = a.MugRest + Vector3.up * grip;
            yield return Tween(0.45f,
                t => { body.ArmTarget = handle; body.ArmWeight = Ease(t); });
            // Holding closes the hand grip from here until the mug is set down.
            a.Holding = true;
            yield return Tween(0.55f, t =>
            {
                body.ArmTarget = Vector3.Lerp(handle, mouthHold, Ease(t));
                mug.position = body.PalmPosition - Vector3.up * grip;
            });
            var upright = mug.rotation;
            // Tipped toward the face by rotating about the horizontal axis across the body's
            // facing.
            var tipped = Quaternion.AngleAxis(-55f, Vector3.Cross(Vector3.up, facing)) * upright;
            yield return Tween(0.3f, t =>
            {
                body.HeadTilt = 14f * Ease(t);
                mug.SetPositionAndRotation(body.PalmPosition - Vector3.up * grip, Quaternion.Slerp(upright, tipped, Ease(t)));
            });
            yield return Wait(0.5f + UnityEngine.Random.value * 0.4f);
            yield return Tween(0.3f, t =>
            {
                body.HeadTilt = 14f * (1 - Ease(t));
                mug.SetPositionAndRotation(body.PalmPosition - Vector3.up * grip, Quaternion.Slerp(tipped, upright, Ease(t)));
            });
            yield return Tween(0.55f, t =>
            {
                body.ArmTarget = Vector3.Lerp(mouthHold, handle, Ease(t));
                mug.position = body.PalmPosition - Vector3.up * grip;
            });
            // Snapped exactly to rest so small drift from following the palm is removed.
            mug.position = a.MugRest;
            a.Holding = false;
            yield return Tween(0.4f, t => body.ArmWeight = 1 - Ease(t));
            body.ArmWeight = 0f;
            a.Sip = null;
            // A random gap before this player sips again.
            a.NextSip = Time.time + UnityEngine.Random.Range(18f, 45f);
        }

        public void SipNow()                      // tests, and the browse camera's impatience
        {
            // Every mug becomes due; Update starts the sips as soon as each player is otherwise
            // free.
            foreach (var a in actors.Values) a.NextSip = 0f;
        }

        /// <summary>
        /// One line per actor: mug, sip, routine, seconds to next sip, jailed and arm weight, -1
        /// without a body.
        /// </summary>
        public string SipState()                  // instrumentation for the browse camera and the tests
        {
            var sb = new StringBuilder();
            foreach (var a in actors.Values)
                sb.Append($"{a.Id}: mug {a.TableMug != null} sip {a.Sip != null} routine {a.Routine != null} next {a.NextSip - Time.time:F1} jailed {Jailed(a.Id)} arm {(a.Body != null ? a.Body.ArmWeight : -1):F2}\n");
            return sb.ToString();
        }

        // ---- the saloon round ------

        /// <summary>A glass for everyone alive slides out from the table middle to their spot, then each drinks it.</summary>
        IEnumerator Saloon()
        {
            // Glasses rise at the table centre for each living player except the Giant, slide out
            // over 0.6 s and are then drunk.
            var rests = new List<(int id, Transform mug)>();
            var center = table.Layout.transform.position + Vector3.up * TableTop;
            var view = table.View;
            if (shotGlassPrefab == null)
                shotGlassPrefab = Resources.Load<GameObject>("Props/ShotGlass");
            // Falls back to the mug with its own scale and grip when no shot-glass asset is found.
            var glassPrefab = shotGlassPrefab != null ? shotGlassPrefab : mugPrefab;
            float glassScale = shotGlassPrefab != null ? 1f : mugScale;
            float glassGrip = shotGlassPrefab != null ? 0.05f : MugGrip;
            for (int id = 0; id < view.Players.Count; id++)
            {
                if (!view.Players[id].IsAlive) continue;
                var character = view.Players[id].Character;
                if (character?.Ability == Ability.Giant) continue; // the Giant has no glass
                var mug = Spawn(glassPrefab, glassScale);
                if (mug == null) yield break;
                mug.position = center;
                rests.Add((id, mug));
            }
            var ends = new List<Vector3>();
            // Ends are computed once, before the slide.
            foreach (var (id, _) in rests) ends.Add(MugSpot(id));
            yield return Tween(0.6f, k =>
            {
                // Quadratic ease-out: fast out of the middle, easing into place.
                float eased = 1 - (1 - k) * (1 - k);
                for (int i = 0; i < rests.Count; i++)
                    if (rests[i].mug != null) rests[i].mug.position = Vector3.Lerp(center, ends[i], eased);
            });
            foreach (var (id, mug) in rests)
            {
                if (mug == null) continue;
                var a = Get(id);
                // Each drinker's own scene is replaced by the drink.
                Cancel(a);
                // Started directly rather than through Play, so OnSceneStart is not raised here.
                a.Routine = StartCoroutine(Run(a, Drink(a, null, glassScale, glassGrip, mug)));
            }
        }

        // ---- things in the scene ---------------------------------------

        Vector3 MugSpot(int playerId)
        {
            // The glass spot in front of the seat: 0.75 in for the local player, 0.95 for others,
            // 0.3 to the side, on the tabletop.
            var tablePos = table.Layout.transform.position;
            var seat = SeatOf(playerId).position;
            var inward = new Vector3(seat.x - tablePos.x, 0f, seat.z - tablePos.z).normalized;
            var sideways = Vector3.Cross(Vector3.up, inward);
            float dist = IsLocal(playerId) ? 0.75f : 0.95f;
            var spot = tablePos + inward * dist - sideways * 0.3f;
            spot.y = tablePos.y + TableTop;
            return spot;
        }

        /// <summary>
        /// The first player index whose equipment holds Dynamite, or -1 when nobody has it.
        /// </summary>
        int KegHolderNow()
        {
            var view = table.View;
            for (int p = 0; p < view.Players.Count; p++)
                foreach (var c in view.Players[p].Equipment)
                    if (c.Def.Effect == CardEffect.Dynamite) return p;
            return -1;
        }

        /// <summary>
        /// The keg's spot in front of the seat: 0.55 in for the local player, 0.72 for others, 0.42
        /// to the side opposite the mug.
        /// </summary>
        Vector3 KegSpot(int playerId)
        {
            var tablePos = table.Layout.transform.position;
            var seat = SeatOf(playerId).position;
            var inward = new Vector3(seat.x - tablePos.x, 0f, seat.z - tablePos.z).normalized;
            var sideways = Vector3.Cross(Vector3.up, inward);
            float dist = IsLocal(playerId) ? 0.55f : 0.72f;
            var spot = tablePos + inward * dist + sideways * 0.42f;
            spot.y = tablePos.y + TableTop;                       // ON the table, not under it
            return spot;
        }

        /// <summary>No standing keg is kept on the table between events.</summary>
        void SyncKeg()
        {
            // Runs after every event batch: any keg, including one placed by Preview, is
            // destroyed, so Explode then falls back to the holder's spot or the table middle.
            if (keg != null) { Destroy(keg.gameObject); keg = null; }
        }

        /// <summary>
        /// Duration grows with distance: 0.6 away takes 0.35 + 0.15 = 0.5 s before Speed scaling.
        /// </summary>
        IEnumerator MoveKeg(Vector3 to)
        {
            Vector3 from = keg.position;
            float dist = Vector3.Distance(from, to);
            yield return Tween(0.35f + dist * 0.25f, k =>
            {
                if (keg == null) return;
                Vector3 p = Vector3.Lerp(from, to, Ease(k));
                // A sway of up to 0.15 up and over, with smaller distances giving a lower arc.
                p.y += Mathf.Sin(k * Mathf.PI) * Mathf.Min(0.15f, dist * 0.1f);    // a sway up and over, not a slide
                // A keg starting more than 0.1 above its target drops with a quadratic fall
                // instead of the sway.
                if (k < 1 && from.y > to.y + 0.1f) p.y = Mathf.Lerp(from.y, to.y, k * k);   // dropping in from above
                keg.position = p;
                // Rocks about world z through up to 8 degrees, dying away as it settles.
                keg.rotation = Quaternion.AngleAxis(Mathf.Sin(k * Mathf.PI * 3) * 8f * (1 - k), Vector3.forward);   // the roll, settling
            });
            kegMove = null;
        }

        /// <summary>The powder keg with a fuse and a flickering spark on top.</summary>
        Transform BuildKeg()
        {
            // The model is scaled under a root that carries the fuse, spark light and optional
            // fire effect; without a prefab there is no keg.
            var model = Spawn(kegPrefab, kegScale);
            if (model == null) return null;
            var root = new GameObject("PowderKeg").transform;
            // Parented to this object, not the effects root, so the keg does not make IsBusy true.
            root.SetParent(transform, false);
            model.SetParent(root, false);
            model.localScale = Vector3.one * kegScale;
            // Top of the keg model in root space, from the model's scale.
            float top = 1.17f * kegScale;
            var fuse = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Destroy(fuse.GetComponent<Collider>());
            fuse.name = "Fuse";
            fuse.transform.SetParent(root, false);
            fuse.transform.localPosition = new Vector3(0.02f, top + 0.03f, 0f);
            fuse.transform.localRotation = Quaternion.Euler(0f, 0f, -25f);
            fuse.transform.localScale = new Vector3(0.008f, 0.035f, 0.008f);
            if (fuseMaterial != null) fuse.GetComponent<Renderer>().sharedMaterial = fuseMaterial;
            var spark = new GameObject("Spark");
            spark.transform.SetParent(root, false);
            spark.transform.localPosition = new Vector3(0.05f, top + 0.07f, 0f);
            kegSpark = spark.AddComponent<Light>();
            kegSpark.type = LightType.Point;
            kegSpark.color = new Color(1f, 0.6f, 0.25f);
            kegSpark.range = 0.7f;
            kegSpark.shadows = LightShadows.None;
            if (fireFxPrefab != null)
            {
                var fire = Instantiate(fireFxPrefab, spark.transform);
                fire.transform.localPosition = Vector3.zero;
                fire.transform.localScale = Vector3.one * 0.06f;
                // The fire effect's particles are made to follow the tiny 0.06 scale.
                HierarchyScaled(fire);
            }
            return root;
        }

        /// <summary>
        /// A shot from the street point: recorded with an unknown shooter, heard after 0.35 s, and
        /// landed at once, releasing any deferred hit.
        /// </summary>
        IEnumerator HiredShot(int target)
        {
            Incoming(target, -1);                                  // somebody out there, unknown
            yield return Wait(0.35f);                              // heard before seen
            Vector3 origin = streetPoint;
            Vector3 chest = ChestOf(target);
            Vector3 dir = (chest - origin).normalized;
            GunSmoke(origin, dir, 1.3f);
            Flash(origin, new Color(1f, 0.75f, 0.4f), 8f, 4f, 0.08f);
            Sound(Gunshot, 1f, 0.06f);
            OnShake?.Invoke(target == table.LocalId ? 0.4f : 0.2f);
            ShotLanded(target);
        }

        /// <summary>
        /// After 0.45 s, an explosion lands on the tabletop 35% of the way from the target's chest
        /// to the table centre, 0.12 above the surface.
        /// </summary>
        IEnumerator Thrown(int target)
        {
            yield return Wait(0.45f);
            Vector3 c = table.Layout.transform.position + Vector3.up * TableTop;
            Vector3 p = Vector3.Lerp(ChestOf(target), c, 0.35f);    // lands on the table in front of the target
            p.y = c.y + 0.12f;
            Explosion(p);
            // Uses the explosion sound when the bank has one, otherwise the gunshot clip with
            // wider pitch jitter.
            Sound(SoundBank.Pick(SoundBank.Explosion, gunshotClip), 1, SoundBank.Has(SoundBank.Explosion) ? 0.08f : 0.3f);
        }

        // ---- Dynamite ----------------------------------------------------

        void Explode()
        {
            // Blows at the keg if it exists, else at the holder's keg spot, else at the table
            // centre; the keg and its roll are cleared first.
            Vector3 at = keg != null ? keg.position : kegHolder >= 0 ? KegSpot(kegHolder) : table.Layout.transform.position + Vector3.up * TableTop;
            if (keg != null) Destroy(keg.gameObject);
            keg = null;
            kegHolder = -1;
            if (kegMove != null) StopCoroutine(kegMove);
            kegMove = null;
            Explosion(at);
        }

        /// <summary>
        /// Shakes the view, layers fire, smoke and a cloud, and flashes; seated characters within
        /// 1.6 of the blast react.
        /// </summary>
        void Explosion(Vector3 at)
        {
            OnShake?.Invoke(0.9f);
            // a fire base, a smoke column and a mushrooming cloud
            Burst(fireFxPrefab, at + Vector3.up * 0.05f, Quaternion.identity, 0.3f, 0.7f);
            Burst(smokeFxPrefab, at + Vector3.up * 0.15f, Quaternion.identity, 0.35f, 2.5f);
            // Without the smoke material, a large muzzle effect stands in for the cloud.
            if (PuffMaterial != null) Puff(at + Vector3.up * 0.15f, Vector3.up, new Color(0.45f, 0.43f, 0.4f, 0.6f), 14, 0.15f, 4f, 1.6f, 2.2f, 0.08f, 0.9f);
            else Burst(muzzleFxPrefab, at + Vector3.up * 0.15f, Quaternion.LookRotation(Vector3.up), 1.8f, 2f);
            Flash(at + Vector3.up * 0.4f, new Color(1f, 0.62f, 0.3f), 14f, 3.5f, 0.45f);
            // Only seat characters are checked; street figures do not react here.
            foreach (var t in seatTargets)
                if (t.Character != null && Vector3.Distance(t.Character.HeadPosition, at) < 1.6f) t.Character.Hit();
        }

        // ---- Jail ----------------------------------------------

        bool Jailed(int playerId)
        {
            // True when any of the player's equipment is a Jail card.
            foreach (var c in table.View.Players[playerId].Equipment)
                if (c.Def.Effect == CardEffect.Jail) return true;
            return false;
        }

        /// <summary>
        /// Brings every player's jail look in line with the rules: ropes or a cage appear for the
        /// jailed and living, and go for the rest.
        /// </summary>
        void SyncCages()
        {
            var view = table.View;
            for (int id = 0; id < view.Players.Count; id++)
            {
                bool should = view.Players[id].IsAlive && Jailed(id);
                var a = Get(id);
                if (Rigged(a))                                  // a body with arms gets ropes instead of a cage
                {
                    if (should && a.Bonds == null) TieUp(a);
                    else if (!should && a.Bonds != null) StartCoroutine(Untie(a));
                }
                else if (should && a.Cage == null)
                {
                    a.Cage = BuildCage(id);                 // drops over them
                    a.CageDrop = 1f;
                    StartCoroutine(MoveCage(a, 0f, 0.45f));
                }
                else if (!should && a.Cage != null && a.CageDrop <= 0f)
                    StartCoroutine(MoveCage(a, 1f, 0.6f));
            }
        }

        /// <summary>
        /// Drives CageDrop to the goal; a drop uses a slow quadratic start over 75% of the time and
        /// then a 4% bounce at the bottom.
        /// </summary>
        IEnumerator MoveCage(Actor a, float to, float seconds)
        {
            float from = a.CageDrop;
            yield return Tween(seconds, k =>
            {
                float e = Ease(k);
                // Dropping is detected by the goal being below the start.
                if (to < from)
                    e = k < 0.75f ? k / 0.75f * (k / 0.75f)                                   // slow start
                                  : 1f - Mathf.Sin((k - 0.75f) / 0.25f * Mathf.PI) * 0.04f;   // then a clunk at the bottom
                a.CageDrop = Mathf.Lerp(from, to, e);
            });
            // Snapped to the goal so the last frame is exact.
            a.CageDrop = to;
            // A fully lifted cage is destroyed.
            if (to >= 1f && a.Cage != null) { Destroy(a.Cage.gameObject); a.Cage = null; }
        }

        /// <summary>
        /// Sixteen bars round the seat at radius 0.6 with top and low rails; bars over the table
        /// start at the tabletop and low rails skip the table.
        /// </summary>
        Transform BuildCage(int playerId)
        {
            var seat = SeatOf(playerId);
            var cage = new GameObject("JailBars_" + playerId).transform;
            cage.SetParent(transform, false);
            var tablePos = table.Layout.transform.position;
            var toTable = new Vector3(tablePos.x - seat.position.x, 0f, tablePos.z - seat.position.z).normalized;
            if (IsLocal(playerId)) return cage;             // the local player is the camera
            // The ring is centred 0.08 toward the table from the seat.
            var ringCentre = seat.position + toTable * 0.08f;
            Vector3 Around(int i)                           // 16 evenly around this seat
            {
                float ang = i * Mathf.PI * 2f / 16f;
                Vector3 nearTable = -toTable, side = Vector3.Cross(Vector3.up, nearTable);
                return ringCentre + (nearTable * Mathf.Cos(ang) + side * Mathf.Sin(ang)) * 0.6f;
            }
            // A point more than 0.3 from the seat toward the table counts as over the table.
            bool OverTable(Vector3 p) => Vector3.Dot(p - seat.position, toTable) > 0.3f;
            float tableY = table.Layout.transform.position.y + TableTop;
            for (int i = 0; i < 16; i++)
            {
                var p = Around(i);
                // Bars over the table start at the table top
                if (OverTable(p)) Bar(cage, new Vector3(p.x, tableY, p.z), 2f - tableY);
                else Bar(cage, p, 2f);
            }
            // The top rail all round; the low rail only where it doesn't cross the table
            for (int i = 0; i < 16; i++)
            {
                // Consecutive bar feet, wrapping back to the first, give each rail segment.
                var a = Around(i); var b = Around((i + 1) % 16);
                // The top rail runs 1.9 above the feet all round.
                Rail(cage, a + Vector3.up * 1.9f, b + Vector3.up * 1.9f);
                // The low rail 0.08 up appears only where both ends are off the table.
                if (!OverTable(a) && !OverTable(b)) Rail(cage, a + Vector3.up * 0.08f, b + Vector3.up * 0.08f);
            }
            return cage;
        }

        // ---- ropes and gag ----

        /// <summary>A body that can be tied up: it has an arm rig.</summary>
        static bool Rigged(Actor a) => a.Body != null && a.Body.HasArm;

        /// <summary>
        /// Each material is built once from the iron material and then reused.
        /// </summary>
        Material RopeMaterial => ropeMaterial ?? (ropeMaterial = Tinted(new Color(0.58f, 0.44f, 0.27f)));
        Material RopeDarkMaterial => ropeDarkMaterial ?? (ropeDarkMaterial = Tinted(new Color(0.42f, 0.31f, 0.18f)));
        Material GagMaterial => gagMaterial ?? (gagMaterial = Tinted(new Color(0.86f, 0.82f, 0.72f)));

        /// <summary>A matte tinted copy of the iron material.</summary>
        Material Tinted(Color c)
        {
            // Uses the pipeline's Lit shader when there is no iron material; smoothness 0.08 and
            // no metal give a matte finish.
            var m = ironMaterial != null ? new Material(ironMaterial) : new Material(Shader.Find("Universal Render Pipeline/Lit"));
            m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.08f);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            return m;
        }

        /// <summary>Ropes around the arms and torso, the wrists bound behind, and a gag over the mouth,
        /// all fitted to the body's measured slices (or estimates when it can't be measured).</summary>
        void TieUp(Actor a)
        {
            // Builds the bonds in the body's own frames and records both frames in Bonds, so
            // Cinch, Untie and ClearBonds treat them as a pair.
            var body = a.Body;
            body.Tied = true;
            a.Bonds = new List<Transform>();
            float size = body.Size;
            // The rope frame comes from the body's Attach; the loops are sized in that frame by
            // the body's Size.
            var ropes = body.Attach(false, "Ropes");
            // Three loops at rising heights with growing arm room, tilted 6, 0 and -7 degrees.
            FittedLoop(body, ropes, 0.09f * size, 0.008f * size, 0.004f, 0.017f, 6f);
            FittedLoop(body, ropes, 0.16f * size, 0.018f * size, 0.004f, 0.018f, 0f);
            FittedLoop(body, ropes, 0.25f * size, 0.02f * size, 0.004f, 0.018f, -7f);
            // The wrists sit behind the body, 0.19 back and 0.05 up in Size units, with two rings
            // and a dangling end.
            var wrists = new Vector3(0f, 0.05f * size, -0.19f * size);
            Ring(ropes, wrists, 0.075f * size, 0.045f * size, 0.016f, RopeMaterial, 12, 0f);
            Ring(ropes, wrists + new Vector3(0f, 0.03f * size, 0f), 0.07f * size, 0.042f * size, 0.016f, RopeMaterial, 12, 0f);
            Segment(ropes, wrists + new Vector3(0.02f, -0.01f, -0.045f) * size, wrists + new Vector3(0.05f, -0.16f, -0.06f) * size, 0.016f, RopeMaterial);
            a.Bonds.Add(ropes);

            var gag = body.Attach(true, "Gag");
            float y = GagHeight * size;
            // When the head slice cannot be measured, fixed half-width, front and back estimates
            // are used.
            if (!body.MeasureSlice(gag, y, 0.012f * size, true, out float halfWidth, out float front, out float back))
            {
                halfWidth = 0.085f * size;
                front = 0.11f * size;
                back = -0.09f * size;
            }
            // The ellipse centre lies midway between front and back; both radii get 0.008 of room
            // over the measured slice.
            float mid = (front + back) * 0.5f;
            float rz = (front - back) * 0.5f + 0.008f;
            float rx = halfWidth + 0.008f;
            // Two bands 0.016 apart straddle the gag height.
            Ring(gag, new Vector3(0f, y + 0.008f * size, mid), rx, rz, 0.02f, GagMaterial, 32, 0f);
            Ring(gag, new Vector3(0f, y - 0.008f * size, mid), rx, rz, 0.02f, GagMaterial, 32, 0f);
            // A knot at the front over the mouth and one at the back, with a short trailing end.
            Blob(gag, new Vector3(0f, y, front + 0.008f), new Vector3(0.06f, 0.04f, 0.022f) * size, GagMaterial);
            Blob(gag, new Vector3(0f, y + 0.004f, mid - rz - 0.008f), new Vector3(0.035f, 0.03f, 0.03f) * size, GagMaterial);
            Segment(gag, new Vector3(0.01f, y, mid - rz - 0.012f), new Vector3(0.025f, y - 0.08f * size, mid - rz - 0.03f), 0.012f, GagMaterial);
            a.Bonds.Add(gag);
            // The bonds start 45% too large and shrink onto the body.
            StartCoroutine(Cinch(a.Bonds));
        }

        /// <summary>One rope loop around the body at height y, sized to the measured slice plus room for the arms.</summary>
        void FittedLoop(CharacterView body, Transform frame, float y, float armRoom, float slack, float thickness, float tilt)
        {
            // Falls back to fixed estimates when the slice cannot be measured.
            float size = body.Size;
            if (!body.MeasureSlice(frame, y, 0.02f * size, false, out float halfWidth, out float front, out float back))
            {
                halfWidth = 0.15f * size;
                front = 0.12f * size;
                back = -0.12f * size;
            }
            // The loop is widened by the arm room and slack on x and by the slack on z, with 20
            // segments.
            Ring(frame, new Vector3(0f, y, (front + back) * 0.5f), halfWidth + armRoom + slack, (front - back) * 0.5f + slack, thickness, RopeMaterial, 20, tilt);
        }

        /// <summary>The bonds shrink tight from a little too big.</summary>
        IEnumerator Cinch(List<Transform> bonds)
        {
            // Scale goes from 1.45 to 1 times UnitScale, which cancels the parent's world scale.
            yield return Tween(0.4f, k =>
            {
                float e = Mathf.Lerp(1.45f, 1f, Ease(k));
                foreach (var b in bonds)
                    if (b != null) b.localScale = UnitScale(b) * e;
            });
            foreach (var b in bonds)
                if (b != null) b.localScale = UnitScale(b);
        }

        /// <summary>
        /// Bonds slip off by growing to 1.6 times over 0.3 s, then are destroyed.
        /// </summary>
        IEnumerator Untie(Actor a)
        {
            var bonds = a.Bonds;
            // The record is cleared first, so a second SyncCages pass does not start another
            // untie, and the body is marked untied at once.
            a.Bonds = null;
            if (a.Body != null) a.Body.Tied = false;
            if (bonds == null) yield break;
            // While sliding off they are no longer on the actor, so they are tracked here for
            // SkipAll.
            looseBonds.AddRange(bonds);            // tracked so a skip can sweep them
            yield return Tween(0.3f, k =>
            {
                foreach (var b in bonds)
                    if (b != null) b.localScale = UnitScale(b) * Mathf.Lerp(1f, 1.6f, k);   // slip straight off
            });
            foreach (var b in bonds)
            {
                looseBonds.Remove(b);
                if (b != null) Destroy(b.gameObject);
            }
        }

        /// <summary>Sweeps bonds that were still slipping off when their routine was stopped.</summary>
        void DropLooseBonds()
        {
            // Destroys any bonds left mid-slide and empties the list.
            foreach (var b in looseBonds)
                if (b != null) Destroy(b.gameObject);
            looseBonds.Clear();
        }

        /// <summary>Removes one body's bonds.</summary>
        static void ClearBonds(Actor a)
        {
            // Destroys every bond at once and marks the body untied, with no animation.
            if (a.Bonds != null)
                foreach (var t in a.Bonds)
                    if (t != null) Destroy(t.gameObject);
            a.Bonds = null;
            if (a.Body != null) a.Body.Tied = false;
        }

        /// <summary>
        /// The inverse of the parent's world scale: a parent at 0.5 gives a local scale of 2, for a
        /// world scale of 1.
        /// </summary>
        static Vector3 UnitScale(Transform t)
        {
            var p = t.parent != null ? t.parent.lossyScale : Vector3.one;
            return new Vector3(1f / p.x, 1f / p.y, 1f / p.z);
        }

        /// <summary>One ring of rope segments around a center, with a slight wave.</summary>
        void Ring(Transform frame, Vector3 center, float rx, float rz, float thickness, Material m, int segments, float tilt)
        {
            // Segments traced round an ellipse with radii rx and rz, tilted about x, with a small
            // wave in y.
            var tiltRot = Quaternion.Euler(tilt, 0f, 0f);
            Vector3 At(int i)
            {
                float a = i * Mathf.PI * 2f / segments;
                // The wave is 0.004 high, three bumps round the loop.
                return center + tiltRot * new Vector3(Mathf.Sin(a) * rx, Mathf.Sin(a * 3f) * 0.004f, Mathf.Cos(a) * rz);
            }
            // Rope alternates with the darker strand; any other material, such as the gag, stays a
            // single colour.
            bool braid = m == ropeMaterial;                 // alternate strands on rope
            for (int i = 0; i < segments; i++)
                Segment(frame, At(i), At(i + 1), thickness, braid && i % 2 == 1 ? RopeDarkMaterial : m);
        }

        /// <summary>One strand, a cylinder stretched between its two anchors (frame-local).</summary>
        void Segment(Transform frame, Vector3 a, Vector3 b, float thickness, Material m)
        {
            // A unit cylinder is 2 high, so half the distance stretches it end to end, plus a
            // little overlap.
            var s = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Destroy(s.GetComponent<Collider>());
            s.name = "Rope";
            // Layer 2 is the built-in Ignore Raycast layer, so the strands stay out of raycasts.
            s.layer = 2;
            s.transform.SetParent(frame, false);
            s.transform.localPosition = (a + b) * 0.5f;
            s.transform.localRotation = Quaternion.FromToRotation(Vector3.up, b - a);
            s.transform.localScale = new Vector3(thickness, Vector3.Distance(a, b) * 0.5f + thickness * 0.3f, thickness);
            s.GetComponent<Renderer>().sharedMaterial = m;
        }

        /// <summary>A knot: a scaled sphere.</summary>
        void Blob(Transform frame, Vector3 at, Vector3 size, Material m)
        {
            // A scaled sphere without a collider, also on the Ignore Raycast layer.
            var s = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            Destroy(s.GetComponent<Collider>());
            s.name = "Knot";
            s.layer = 2;
            s.transform.SetParent(frame, false);
            s.transform.localPosition = at;
            s.transform.localScale = size;
            s.GetComponent<Renderer>().sharedMaterial = m;
        }

        /// <summary>
        /// A cylinder standing on the foot, in world space, 0.022 thick and height tall.
        /// </summary>
        void Bar(Transform root, Vector3 foot, float height)
        {
            var p = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            Destroy(p.GetComponent<Collider>());
            p.name = "Bar";
            p.layer = 2;
            p.transform.SetParent(root, false);
            // A unit cylinder is 2 high, so its centre at half the height and a y scale of
            // height/2 span foot to top.
            p.transform.position = foot + Vector3.up * height * 0.5f;
            p.transform.localScale = new Vector3(0.022f, height * 0.5f, 0.022f);
            if (ironMaterial != null) p.GetComponent<Renderer>().sharedMaterial = ironMaterial;
        }

        /// <summary>
        /// A thin beam between two points, 0.02 longer to close the joints.
        /// </summary>
        void Rail(Transform root, Vector3 a, Vector3 b)
        {
            var p = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Destroy(p.GetComponent<Collider>());
            p.name = "Rail";
            p.layer = 2;
            p.transform.SetParent(root, false);
            p.transform.position = (a + b) * 0.5f;
            p.transform.rotation = Quaternion.LookRotation(b - a);
            p.transform.localScale = new Vector3(0.03f, 0.03f, Vector3.Distance(a, b) + 0.02f);
            if (ironMaterial != null) p.GetComponent<Renderer>().sharedMaterial = ironMaterial;
        }

        // ---- the Stampede -----------------------------

        /// <summary>Dust clouds sweep along the street past the window, shots hit the wall, the lamp
        /// flickers and the doors swing.</summary>
        IEnumerator Stampede()
        {
            // The clouds run along the street over 3 s divided by Speed while the lamp flickers,
            // doors swing and seven shots strike the wall.
            float from = 0f, to = 1f;
            float duration = 3f / Speed;
            OnKill?.Invoke(Vector3.Lerp(windowHitA, windowHitB, 0.5f) + Vector3.up * 0.4f);
            var clouds = new List<Transform>();
            for (int i = 0; i < 6; i++)
            {
                // Dust and smoke alternate, at 1.8 and 1.2 scale; a missing prefab skips its
                // cloud.
                var prefab = i % 2 == 0 ? dustFxPrefab : smokeFxPrefab;
                if (prefab == null) continue;
                var cloud = Instantiate(prefab, CloudPos(from, i), Quaternion.identity, FxRoot);
                cloud.transform.localScale = Vector3.one * (i % 2 == 0 ? 1.8f : 1.2f);
                foreach (var ps in cloud.GetComponentsInChildren<ParticleSystem>())
                {
                    var main = ps.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    main.simulationSpace = ParticleSystemSimulationSpace.World;
                    ps.Play();
                }
                SetLayer(cloud, 30);
                clouds.Add(cloud.transform);
            }
            foreach (var t in seatTargets)
                t.Character?.LookAt(Vector3.Lerp(windowHitA, windowHitB, 0.5f));
            // Doors swing up to 55 degrees over the stampede's duration.
            StartDoorSwing(duration, 55f);

            const int shots = 7;
            var shotTimes = new List<float>();
            // Seven random moments between 15% and 85% of the run, sorted so they fire in order.
            for (int i = 0; i < shots; i++) shotTimes.Add(UnityEngine.Random.Range(0.15f, 0.85f));
            shotTimes.Sort();
            int nextShot = 0;
            bool flinched = false;
            for (float t = 0f; t < duration; t += Time.deltaTime)
            {
                float k = t / duration;
                float along = Mathf.Lerp(from, to, k);
                for (int i = 0; i < clouds.Count; i++)
                    if (clouds[i] != null) clouds[i].position = CloudPos(along, i);
                var lead = CloudPos(along, 0);
                if (lampLight != null) lampLight.intensity = lampIntensity * (0.8f + Mathf.PerlinNoise(t * 22f, 0.5f) * 0.4f);
                // Every shot whose moment has passed fires this frame, so a long frame fires
                // several.
                while (nextShot < shotTimes.Count && k >= shotTimes[nextShot])
                {
                    nextShot++;
                    // Muzzles ride 2 above the lead cloud, scattered 1.2 either way.
                    var muzzle = lead + Vector3.up * 2f + new Vector3(UnityEngine.Random.Range(-1.2f, 1.2f), 0f, UnityEngine.Random.Range(-1.2f, 1.2f));
                    var hit = Vector3.Lerp(windowHitA, windowHitB, UnityEngine.Random.value) + Vector3.up * UnityEngine.Random.Range(0f, 1.6f);
                    var dir = (hit - muzzle).normalized;
                    Burst(muzzleFxPrefab, muzzle, Quaternion.LookRotation(dir), 1.6f, 1.5f);
                    Flash(muzzle, new Color(1f, 0.72f, 0.42f), 35f, 9f, 0.12f);
                    Sound(Gunshot, 0.45f, 0.15f);
                    StartCoroutine(Impact(hit, -dir, 0.06f));
                    // The seated characters flinch once, at the first shot.
                    if (!flinched)
                    {
                        flinched = true;
                        foreach (var s in seatTargets) s.Character?.Hit();
                    }
                }
                yield return null;
            }
            if (lampLight != null) lampLight.intensity = lampIntensity;
            foreach (var cloud in clouds)
            {
                if (cloud == null) continue;
                foreach (var ps in cloud.GetComponentsInChildren<ParticleSystem>())
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                // Emission stops, and the clouds are destroyed 4 s later so their particles can
                // fade.
                Destroy(cloud.gameObject, 4f);
            }
        }

        /// <summary>Where cloud i is at progress k: strung out behind the lead along the street, staggered sideways.</summary>
        Vector3 CloudPos(float k, int i)
        {
            // Cloud i trails 1.6 i behind the lead along the street and sits -0.8, 0 or 0.8 to the
            // side: cloud 3 is 4.8 back and 0.8 to the left of the line.
            var span = stampedeEnd - stampedeStart;
            var along = span.sqrMagnitude > 0.0001f ? span.normalized : Vector3.forward;
            var side = Vector3.Cross(Vector3.up, along);
            return Vector3.Lerp(stampedeStart, stampedeEnd, k) - along * (i * 1.6f) + side * ((i % 3 - 1) * 0.8f);
        }

        /// <summary>
        /// Both doors oscillate in opposite directions at 9 radians per second, the amplitude dying
        /// linearly to zero.
        /// </summary>
        IEnumerator SwingDoors(float duration, float degrees)
        {
            if (doorLeft == null || doorRight == null) yield break;
            var restL = doorRestL; var restR = doorRestR;
            for (float t = 0; t < duration; t += Time.deltaTime)
            {
                // With 55 degrees at half the duration the peak is 27.5 degrees.
                float k = Mathf.Sin(t * 9f) * degrees * (1 - t / duration);
                doorLeft.localRotation = restL * Quaternion.AngleAxis(k, Vector3.up);
                doorRight.localRotation = restR * Quaternion.AngleAxis(-k, Vector3.up);
                yield return null;
            }
            doorLeft.localRotation = restL; doorRight.localRotation = restR;
        }

        /// <summary>
        /// After the delay, a dust puff off the wall, or the muzzle effect without the smoke
        /// material, and a short flash.
        /// </summary>
        IEnumerator Impact(Vector3 at, Vector3 normal, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (PuffMaterial != null) Puff(at, normal, new Color(0.62f, 0.55f, 0.46f, 0.55f), 6, 0.06f, 3f, 1.2f, 0.9f, -0.05f, 0.5f);
            else Burst(muzzleFxPrefab, at, Quaternion.LookRotation(normal), 0.7f, 1f);
            Flash(at, new Color(1f, 0.8f, 0.5f), 8f, 1.8f, 0.08f);
        }

        /// <summary>
        /// Every child, inactive ones included, is moved to the layer.
        /// </summary>
        static void SetLayer(GameObject go, int layer)
        {
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;
        }

        // ---- the Delivery -----------------------

        IEnumerator Delivery(int playerId, GameObject prefab, float size)
        {
            // The coach rocks, a parcel heaves in through the doors onto the table in front of the
            // player, everyone looks, and it shrinks away.
            if (stagecoach != null) StartCoroutine(RockCoach());         // the coach rocks as it stops
            var parcel = SpawnSized(prefab, size);
            if (parcel == null) yield break;
            var center = table.Layout.transform.position;
            var seat = SeatOf(playerId).position;
            var inward = new Vector3(seat.x - center.x, 0f, seat.z - center.z).normalized;
            // Onto the table in front of whoever it's for
            var land = center + inward * (IsLocal(playerId) ? 0.45f : 0.62f);
            if (!IsLocal(playerId)) land += Vector3.Cross(Vector3.up, inward) * 0.3f;
            land.y = center.y + TableTop;      // onto the table, not under it
            var start = doorPoint;                                       // from the doorway
            var spin = UnityEngine.Random.rotationUniform;
            var rest = Quaternion.LookRotation(-inward, Vector3.up);

            yield return Wait(0.25f);
            // The doors swing up to 70 degrees as the parcel comes through.
            StartDoorSwing(1.4f, 70f);                                   // the doors swing as it comes in
            yield return Tween(0.65f, k =>
            {
                if (parcel == null) return;
                var p = Vector3.Lerp(start, land, k);
                // A heave 0.9 high at the midpoint; the spin eases into a pose facing the seat.
                p.y += Mathf.Sin(k * Mathf.PI) * 0.9f;                   // a heave up and over, not a slide
                parcel.position = p;
                parcel.rotation = Quaternion.Slerp(spin, rest, Ease(k));
            });
            Sound(thudClip, 0.9f, 0.1f);
            Burst(smokeFxPrefab, land + Vector3.up * 0.05f, Quaternion.identity, 0.12f, 0.4f);
            foreach (var t in seatTargets)
                t.Character?.LookAt(land);
            yield return Tween(0.18f, k =>
            {
                if (parcel != null)
                    parcel.position = land + Vector3.up * Mathf.Sin(k * Mathf.PI) * 0.04f;   // settle
            });
            yield return Wait(1.3f);                                     // they get the point, then it's gone
            // Scale is read here, so the parcel is expected to still exist at this point.
            var scale = parcel.localScale;
            yield return Tween(0.3f, k => { if (parcel != null) parcel.localScale = scale * (1f - Ease(k)); });
            if (parcel != null) Destroy(parcel.gameObject);
        }

        /// <summary>
        /// The coach rolls about world forward, taken into its local space, up to 3 degrees, dying
        /// away over 1.1 s.
        /// </summary>
        IEnumerator RockCoach()
        {
            var rest = stagecoach.localRotation;
            var axis = stagecoach.InverseTransformDirection(Vector3.forward);
            Burst(dustFxPrefab, stagecoach.position + Vector3.up * 0.2f, Quaternion.identity, 0.6f, 0.8f);
            for (float t = 0; t < 1.1f; t += Time.deltaTime)
            {
                if (stagecoach == null) yield break;
                float k = Mathf.Sin(t * 14f) * 3f * (1f - t / 1.1f);
                stagecoach.localRotation = rest * Quaternion.AngleAxis(k, axis);
                yield return null;
            }
            if (stagecoach != null) stagecoach.localRotation = rest;
        }

        /// <summary>A prop scaled uniformly so its largest extent is <paramref name="size"/>.</summary>
        Transform SpawnSized(GameObject prefab, float size)
        {
            // Spawned at unit scale, then scaled so its largest extent matches size: a 1.5 extent
            // with size 0.3 gives scale 0.2.
            var tf = Spawn(prefab, 1f);
            if (tf == null) return null;
            var renderers = tf.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return tf;
            Bounds b = renderers[0].bounds;
            foreach (var r in renderers) b.Encapsulate(r.bounds);
            float biggest = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            if (biggest > 0.0001f) tf.localScale = Vector3.one * (size / biggest);
            return tf;
        }

        // ---- sound and light ----------------------------------------------

        AudioClip Gunshot => SoundBank.Pick(SoundBank.Gunshot, gunshotClip);

        /// <summary>
        /// One lazily created 2D source plays every clip, with random pitch and the player's
        /// effects volume setting, default 0.8.
        /// </summary>
        void Sound(AudioClip clip, float volume, float pitchJitter)
        {
            if (clip == null) return;
            if (sfx == null)
            {
                sfx = gameObject.AddComponent<AudioSource>();
                sfx.playOnAwake = false;
                sfx.spatialBlend = 0f;               // 2D
            }
            sfx.pitch = 1f + UnityEngine.Random.Range(-pitchJitter, pitchJitter);
            sfx.PlayOneShot(clip, volume * PlayerPrefs.GetFloat("dc.sfxVolume", 0.8f));
        }

        /// <summary>Makes every particle system in an effect follow its transform's scale.</summary>
        static void HierarchyScaled(GameObject fx)
        {
            // Only the scaling mode changes; the effect is not started.
            foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>())
            {
                var m = ps.main;
                m.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
        }

        /// <summary>Spawns a scene-scale burst, plays it, lets it fade out and cleans it up.</summary>
        void Burst(GameObject prefab, Vector3 at, Quaternion rot, float scale, float life)
        {
            // Spawns, scales and plays the effect, then stops it after its life so its particles
            // fade.
            if (prefab == null) return;
            var fx = Instantiate(prefab, at, rot, FxRoot);
            fx.transform.localScale = Vector3.one * scale;
            HierarchyScaled(fx);
            foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>()) ps.Play();
            StartCoroutine(StopLater(fx, life));
        }

        /// <summary>
        /// Stops emission after the given time and destroys the effect 4 s later; it may already be
        /// gone.
        /// </summary>
        IEnumerator StopLater(GameObject fx, float life)
        {
            yield return new WaitForSeconds(life);
            if (fx == null) yield break;
            foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>())
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Destroy(fx, 4f);
        }

        /// <summary>A point light flash at a spot, decaying over `seconds`.</summary>
        void Flash(Vector3 at, Color color, float intensity, float range, float seconds)
        {
            // Runs as its own coroutine, so the caller does not wait.
            StartCoroutine(FlashRoutine(at, color, intensity, range, seconds));
        }

        IEnumerator FlashRoutine(Vector3 at, Color color, float intensity, float range, float seconds)
        {
            var go = new GameObject("Flash");
            go.transform.SetParent(FxRoot, false);
            go.transform.position = at;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = color;
            l.range = range;
            l.shadows = LightShadows.None;
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                // Quadratic decay: at half the time the light is at a quarter of its intensity.
                l.intensity = intensity * (1 - t / seconds) * (1 - t / seconds);
                yield return null;
            }
            Destroy(go);
        }
    }
}
