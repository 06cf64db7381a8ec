using UnityEngine;
using UnityEngine.InputSystem;
using QuaviVex.Core;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// The character's own screen. The figure sits on the stool in the scene, turned away from the
    /// counter to face the room, and the camera rig is given a shot for each phase of the menu.
    ///
    /// In the wardrobe shot, dragging with the left mouse button swivels the figure; elsewhere it
    /// drifts back to straight ahead once let go.
    /// </summary>
    public class ProfileStage : MonoBehaviour
    {
        [SerializeField] private CharacterRoster roster;
        [SerializeField] private TableInput cameraRig;
        [Tooltip("The stool the figure sits on (it faces the room, back to the counter)."), SerializeField] private Transform stool;
        [SerializeField] private GameObject revolverPrefab;
        [SerializeField] private float stoolLift = 0.30f;

        /// <summary>
        /// What the character's own screen is showing.
        ///   None      the figure is hidden and the camera is given back
        ///   Profile   the whole figure across the frame
        ///   Wardrobe  a closer shot; on the hand and weapon while a revolver is shown
        /// </summary>
        public enum Shot
        {
            None,
            Profile,
            Wardrobe
        }

        /// <summary>
        /// The last stage to wake becomes Current. OnDestroy clears it only if it still points
        /// here.
        /// </summary>
        public static ProfileStage Current { get; private set; }
        public string CharacterId { get; private set; }
        public Shot CurrentShot { get; private set; }

        /// <summary>
        /// The model this character wears, or null.
        /// </summary>
        public string BaseMesh => look != null ? look.BaseMesh : null;

        /// <summary>
        /// Ask whether a screen point is over the UI, so dragging a control is not taken for a swivel
        /// of the model. The UI owns that knowledge, not this class.
        /// </summary>
        public System.Func<Vector2, bool> IsOverUi { get; set; }

        private GameObject figure;
        private CharacterView body;
        private CharacterLook look;
        private GameObject revolver;
        private string revolverFinish;
        private float yaw;
        private float yawVelocity;
        private float nextGlance;
        private bool dragging;
        private Vector2 lastMouse;

        private void Awake() => Current = this;
        private void OnDestroy() { if (Current == this) Current = null; }

        /// <summary>
        /// The stool turned round, so the figure faces away from the counter. Directions below are
        /// relative to this facing.
        /// </summary>
        private Quaternion Facing => stool.rotation * Quaternion.Euler(0f, 180f, 0f);
        /// <summary>
        /// Three centimetres back toward the counter, then raised by stoolLift.
        /// </summary>
        private Vector3 Seat => stool.position + Facing * new Vector3(0f, 0f, -0.03f) + Vector3.up * stoolLift;
        private Vector3 Forward => Facing * Vector3.forward;
        private Vector3 Right => Facing * Vector3.right;

        /// <summary>
        /// Move the camera into the phase the menu is in. None hides the figure, takes the revolver
        /// away, hands the camera back and forgets the character.
        /// </summary>
        public void SetShot(Shot shot)
        {
            CurrentShot = shot;
            if (shot == Shot.None)
            {
                if (figure != null) figure.SetActive(false);
                ShowRevolver(null);
                // Null hands the camera back to the rig.
                cameraRig?.SetMenuShot(null, null);
                // With the id cleared, the next Show always rebuilds the model, even for the same
                // character.
                CharacterId = null;
                return;
            }

            if (figure != null) figure.SetActive(true);
            Frame();
        }

        private void Frame()
        {
            // The whole body in the profile shot; the hand and the weapon while a revolver is held in
            // the wardrobe; otherwise a closer shot of the head and shoulders.
            var head = Seat + Vector3.up * 0.55f;
            var chest = Seat + Vector3.up * 1.15f;
            if (CurrentShot == Shot.Profile)
            {
                cameraRig?.SetMenuShot(
                    chest + Forward * 2.5f - Right * 0.35f + Vector3.up * 0.05f,
                    head + Vector3.up * 0.40f + Right * 0.50f);
            }
            else if (CurrentShot == Shot.Wardrobe && revolverFinish != null)
            {
                var hold = GunPoint();
                cameraRig?.SetMenuShot(
                    hold + Forward * 0.80f - Right * 0.05f + Vector3.up * 0.10f,
                    hold + Right * 0.22f);
            }
            else if (CurrentShot == Shot.Wardrobe)
            {
                cameraRig?.SetMenuShot(
                    head + Forward * 2.3f - Right * 0.20f + Vector3.up * 0.50f,
                    head + Vector3.up * 0.20f + Right * 0.60f);
            }
        }

        /// <summary>Where the revolver is held: out in front of the shoulder and a little below it.</summary>
        private Vector3 GunPoint()
        {
            // Used when the model has no CharacterView to report a shoulder.
            var shoulder = body != null ? body.ShoulderPosition : Seat + Vector3.up * 0.95f + Right * 0.18f;
            // These offsets match the arm target Live sets, so the wardrobe camera frames where
            // the hand ends up.
            return shoulder + Forward * 0.34f - Vector3.up * 0.30f - Right * 0.04f;
        }

        /// <param name="characterId">Who the figure is. Changing it swaps the model; re-applying the
        /// same one just changes its clothes.</param>
        public void Show(string characterId, Loadout loadout, int level)
        {
            if (roster == null || string.IsNullOrEmpty(characterId)) return;

            if (characterId != CharacterId || figure == null)
            {
                if (figure != null) Destroy(figure);

                var prefab = roster.Get(characterId);
                // The roster's silhouette counts as having no model. CharacterId is left unchanged
                // on this return.
                if (prefab == null || prefab == roster.Silhouette) return;

                figure = Instantiate(prefab, transform);
                figure.name = "ProfileFigure_" + characterId;

                // The figure is scenery here; its colliders would only catch rays meant for other things.
                foreach (var c in figure.GetComponentsInChildren<Collider>()) Destroy(c);

                body = figure.GetComponent<CharacterView>();
                look = CharacterLook.On(figure);
                CharacterId = characterId;

                // Seated on the stool rather than standing.
                if (body != null)
                {
                    // There are no cards on this stand, so hold none.
                    body.SetHoldingCards(false);
                    // The rest surface follows the seat's own height, scaled by the body's size.
                    body.SetRestSurface(Seat.y + 0.6f * body.Size, 0.3f * body.Size);
                    body.SetFootRest(-0.05f);
                }

                Place();
                // A model built while the shot is None stays hidden until SetShot shows it.
                figure.SetActive(CurrentShot != Shot.None);

                // Re-attach a revolver that was shown before the swap.
                if (revolver != null) ShowRevolver(revolverFinish);
            }

            look.Apply(loadout, level);
        }

        /// <summary>
        /// Show the revolver with the given finish, or stow it when the finish is null. The finish is
        /// a repaint of the same model.
        /// </summary>
        public void ShowRevolver(string finishKey)
        {
            // Showing or stowing the weapon changes which shot the wardrobe frames.
            bool revolverShownChanges = (finishKey == null) != (revolverFinish == null);
            // Frame reads revolverFinish, so it must be set before reframing.
            revolverFinish = finishKey;
            if (revolverShownChanges && CurrentShot != Shot.None) Frame();

            if (finishKey == null)
            {
                if (revolver != null) Destroy(revolver);
                revolver = null;
                // Releases the arm so it no longer reaches for a stowed weapon.
                if (body != null) body.ArmWeight = 0f;
                return;
            }

            if (revolver == null && revolverPrefab != null)
            {
                revolver = Instantiate(revolverPrefab, transform);
                revolver.name = "ProfileRevolver";
                foreach (var c in revolver.GetComponentsInChildren<Collider>()) Destroy(c);
            }
            CharacterLook.ApplyFinish(revolver, finishKey);
        }

        private void Place()
        {
            if (figure == null) return;
            // Yaw is the swivel about her own axis; always upright.
            figure.transform.SetPositionAndRotation(Seat, Facing * Quaternion.Euler(0f, yaw, 0f));
        }

        private void Update()
        {
            // A hidden figure neither swivels nor glances.
            if (figure == null || !figure.activeSelf) return;

            Swivel();
            Place();
            Live();
        }

        /// <summary>
        /// While the left button is held in the wardrobe shot, the figure turns with the mouse; once
        /// let go it coasts, and outside the wardrobe it is drawn back to straight ahead.
        /// </summary>
        private void Swivel()
        {
            var mouse = Mouse.current;
            if (mouse == null) return;

            var p = mouse.position.ReadValue();
            // Only a drag that began off the UI, so working a control does not spin her.
            if (mouse.leftButton.wasPressedThisFrame)
                dragging = CurrentShot == Shot.Wardrobe
                    && (IsOverUi == null || !IsOverUi(new Vector2(p.x, Screen.height - p.y)));
            if (!mouse.leftButton.isPressed) dragging = false;

            if (dragging)
            {
                // lastMouse is updated every frame, dragging or not, so the first drag frame does
                // not jump.
                float dx = p.x - lastMouse.x;
                // 0.45° per pixel. The 1 ms floor prevents division by zero. For example, a 10 px
                // drag in 16 ms turns 4.5° and leaves a coast speed of about 281°/s. Unscaled time
                // keeps this working at timeScale 0.
                yawVelocity = -dx * 0.45f / Mathf.Max(Time.unscaledDeltaTime, 0.001f);
                yaw += -dx * 0.45f;
            }
            else
            {
                yaw += yawVelocity * Time.unscaledDeltaTime;
                // After one second, about 2% of the speed remains.
                yawVelocity *= Mathf.Exp(-4f * Time.unscaledDeltaTime);
                // The figure returns to straight ahead only once coasting falls below 2°/s, at
                // 40°/s.
                if (Mathf.Abs(yawVelocity) < 2f && CurrentShot != Shot.Wardrobe)
                    yaw = Mathf.MoveTowardsAngle(yaw, 0f, 40f * Time.unscaledDeltaTime);
            }

            // Wraps into [-180, 180); for example, 190 becomes -170.
            yaw = Mathf.Repeat(yaw + 180f, 360f) - 180f;
            lastMouse = p;
        }

        /// <summary>
        /// Every few seconds she glances somewhere: mostly at the camera, sometimes out into the room,
        /// otherwise straight ahead, now and then with a nod. A held revolver follows her hand.
        /// </summary>
        private void Live()
        {
            if (body == null) return;

            var cam = Camera.main;
            if (Time.unscaledTime >= nextGlance)
            {
                // The next glance comes 2.5 to 5.5 s later.
                nextGlance = Time.unscaledTime + Random.Range(2.5f, 5.5f);
                float r = Random.value;
                // 60% at the camera, 20% into the room, 20% ahead. Without a camera, the first
                // share also falls to the room. The 25% nod is rolled separately.
                if (r < 0.6f && cam != null) body.LookAt(cam.transform.position);
                else if (r < 0.8f) body.LookAt(figure.transform.position + figure.transform.forward * 2f
                                               + figure.transform.right * Random.Range(-1.5f, 1.5f) + Vector3.up * 1.2f);
                else body.LookAhead();

                if (Random.value < 0.25f) body.Nod();
            }

            if (revolver != null)
            {
                // The arm reaches out in front of the shoulder and the revolver sits in the palm,
                // pointing across the body.
                var forward = figure.transform.forward;
                var right = figure.transform.right;
                body.ArmTarget = body.ShoulderPosition + forward * 0.34f - Vector3.up * 0.30f
                                 - right * 0.04f;
                body.ArmWeight = Mathf.MoveTowards(body.ArmWeight, 1f, Time.unscaledDeltaTime * 3f);

                var at = body.PalmPosition;
                var bear = (right * 0.9f + forward * 0.25f + Vector3.up * 0.1f).normalized;
                revolver.transform.SetPositionAndRotation(
                    at + Vector3.up * 0.02f,
                    Quaternion.LookRotation(bear, Vector3.up));
                // Follows the body's size; a size of zero or less is treated as 1.
                revolver.transform.localScale = Vector3.one * (body.Size > 0 ? body.Size : 1f);
            }
        }
    }
}
