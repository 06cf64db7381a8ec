using System.Linq;
using QuaviVex.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace QuaviVex.Presentation
{
    /// <summary>Mouse → game: click a card to play it, click a player to aim at them.</summary>
    public class TableInput : MonoBehaviour
    {
        [SerializeField] private Camera viewCamera;
        [SerializeField] private TableView table;
        [SerializeField] private SeatTarget[] seatTargets;
        [SerializeField] private float rayDistance = 20f;

        /// <summary>Set by SceneSetup: the session that validates and applies plays.</summary>
        public IGameSession Session { get; set; }

        /// <summary>Last thing the game refused ("Whiskey isn't yours.") — shown on the HUD.</summary>
        public string LastMessage
        {
            get => lastMessage;
            private set
            {
                lastMessage = value;
                // Bumps even when the same text is set again, so a repeated refusal still shows as
                // new.
                MessageSerial++;
            }
        }

        /// <summary>Bumps with every change of the message, so the HUD can tell a new line from an old one.</summary>
        public int MessageSerial { get; private set; }

        public void ClearMessage() => LastMessage = null;

        /// <summary>HUD elements (buttons) sit in the same screen space as the cards:
        /// a click on them must not fall through into the table.</summary>
        public System.Func<Vector2, bool> IsOverHud { get; set; }

        /// <summary>Cards at the bottom of the screen (<see cref="HotbarView"/>). Returns null when
        /// the pointer isn't over the hotbar.</summary>
        public System.Func<Vector2, CardView> HotbarUnderPointer { get; set; }

        /// <summary>Name plates floating off the players (see <see cref="PlateView"/>) —
        /// hitting one targets the player it names. Returns the player, or -1.</summary>
        public System.Func<Vector2, int> PlateUnderPointer { get; set; }

        /// <summary>Fire mode: the revolver is drawn and the next click on a player shoots them.</summary>
        public bool IsFiring => table.SelectedUid == Game.FireUid;

        /// <summary>
        /// Accuse mode, set by ToggleAccuse and cleared by UpdateMarkers when accusing is no longer
        /// allowed.
        /// </summary>
        public bool IsAccusing => table.SelectedUid == Game.AccuseUid;

        /// <summary>Cut loose — shoot somebody's ropes off, at the cost of a chamber.</summary>
        public bool IsCuttingLoose => table.SelectedUid == Game.CutLooseUid;

        public bool Enabled { get; set; } = true;

        /// <summary>The player under the pointer, or -1.</summary>
        public int HoveredPlayer { get; private set; } = -1;

        private Quaternion restRotation;
        private float yaw;
        private float pitch;
        private bool looking;
        private float rightDownTime;
        private Vector2 rightDownPos;
        private string lastMessage;

        public bool IsAiming => table.SelectedUid != -1;

        public int SelectedUid => table.SelectedUid;

        /// <summary>Sleeve mode: the next card you click slips into your sleeve.</summary>
        public bool IsSleeving { get; private set; }

        public bool IsLookingAround => looking;

        /// <summary>True while the camera should sit at the table rather than on the menu shot.</summary>
        public bool AtTable { get; set; }

        private void Start()
        {
            restRotation = viewCamera.transform.localRotation;
            restPosition = viewCamera.transform.localPosition;
            baseFov = viewCamera.fieldOfView;
            tableLook = restRotation;
            tableFov = baseFov;
            // Starting at the end value means the first frame does not play a glide.
            camBlend = AtTable ? 1f : 0f;
            // A saved value wins; otherwise the serialized sensitivity stays.
            lookSensitivity = PlayerPrefs.GetFloat(SensitivityKey, lookSensitivity);
            // These events are static, so OnDestroy must unsubscribe or a destroyed component
            // would still be called.
            ActionDirector.OnKill += Focus;
            ActionDirector.OnGlance += Glance;
            ActionDirector.OnShake += Shake;
            ActionDirector.OnPunch += Punch;
        }

        private void OnDestroy()
        {
            ActionDirector.OnKill -= Focus;
            ActionDirector.OnGlance -= Glance;
            ActionDirector.OnShake -= Shake;
            ActionDirector.OnPunch -= Punch;
        }

        /// <summary>A hit just landed — note which side it came from and start the flinch.</summary>
        public void Punch(Vector3 from)
        {
            var local = viewCamera.transform.InverseTransformPoint(from);
            // Only the side matters: camera-local x below zero counts as left, anything else as
            // right.
            punchSide = local.x < 0f ? -1f : 1f;
            punchStart = Time.unscaledTime;
        }

        private float PunchWeight()
        {
            float elapsed = Time.unscaledTime - punchStart;
            if (elapsed < 0f || elapsed > 0.5f)
            {
                return 0f;
            }
            // The flinch ramps up linearly over the first 0.04 s, then falls off quadratically
            // over the remaining 0.46 s. At 0.27 s the weight is (1 - 0.23 / 0.46)² = 0.25.
            return elapsed < 0.04f ? elapsed / 0.04f : Mathf.Pow(1f - (elapsed - 0.04f) / 0.46f, 2f);
        }

        /// <summary>The camera takes the blow — the caller decides how hard.</summary>
        public void Shake(float strength) => shake = Mathf.Max(shake, strength);

        /// <summary>ActionDirector calls this when someone dies: the camera turns to where it happened.</summary>
        private void Focus(Vector3 point)
        {
            focusPoint = point;
            focusStart = Time.unscaledTime;
            focusLength = FocusDuration;
            focusStrength = 0.85f;
            focusZoom = 0.6f;
        }

        /// <summary>A shorter, weaker look at a point, unless a stronger focus is still
        /// running — that's the bigger story.</summary>
        private void Glance(Vector3 point, float seconds)
        {
            // Only a focus stronger than 0.7 is protected. Kills set 0.85 and glances 0.42, so a
            // new glance always replaces a running glance but never a running kill focus.
            if (FocusWeight() > 0f && focusStrength > 0.7f)
            {
                return;
            }
            focusPoint = point;
            focusStart = Time.unscaledTime;
            focusLength = Mathf.Max(0.6f, seconds);
            focusStrength = 0.42f;
            focusZoom = 0.88f;
        }

        /// <summary>0..1 and 0..1 back: how much the camera wants to be on that point right now.</summary>
        private float FocusWeight()
        {
            float elapsed = Time.unscaledTime - focusStart;
            if (elapsed < 0f || elapsed > focusLength)
            {
                return 0f;
            }
            float eased = Mathf.SmoothStep(0f, 1f, elapsed / 0.35f);
            // Eases in over 0.35 s and eases out over the last min(0.8 s, 40 % of the length). For
            // a 2.2 s kill focus the weight is full from 0.35 s to 1.4 s. For a 0.6 s glance the
            // ease-out takes the last 0.24 s, so the two ramps overlap and the weight never
            // reaches 1.
            float relax = Mathf.SmoothStep(0f, 1f, (focusLength - elapsed) / Mathf.Min(0.8f, focusLength * 0.4f));
            return Mathf.Min(eased, relax);
        }

        private void Update()
        {
            var mouse = Mouse.current;
            // When disabled or no mouse exists, the camera look is not updated either.
            if (mouse == null || !Enabled)
            {
                return;
            }
            UpdateLook(mouse);
            var view = table.View;
            // Looking around still works before a session or view exists; only table interaction
            // waits.
            if (Session == null || view == null)
            {
                return;
            }
            Vector2 screen = mouse.position.ReadValue();
            // The input system measures y up from the bottom edge. The HUD, plate and hotbar
            // callbacks are all given this flipped point, with y measured down from the top.
            var uiPoint = new Vector2(screen.x, Screen.height - screen.y);
            bool overHud = IsOverHud != null && IsOverHud(uiPoint);

            // The name plate above a player is a target: click the name, aim at the player.
            // Checked before the raycast into the scene.
            CardView over = null;
            SeatTarget below = null;
            // Plates win over the 3-D scene: the raycast only runs when no plate was hit. Hover is
            // blocked while looking around, so a drag never highlights or targets anything.
            int hitPlate = !overHud && !looking && PlateUnderPointer != null ? PlateUnderPointer(uiPoint) : -1;
            if (hitPlate < 0 && !overHud && !looking && Physics.Raycast(viewCamera.ScreenPointToRay(screen), out var hit, rayDistance))
            {
                over = hit.collider.GetComponentInParent<CardView>();
                below = hit.collider.GetComponentInParent<SeatTarget>();
            }
            // Nothing of the own hand hit in 3-D, but the cursor may be down at the hotbar:
            // resolve it against the card strip at the bottom edge.
            if (hitPlate < 0 && !overHud && !looking && !table.IsInOwnHand(over) && HotbarUnderPointer != null)
            {
                // Clearing the seat keeps a table seat behind the hotbar from becoming the hovered
                // player.
                var docked = HotbarUnderPointer(uiPoint);
                if (docked != null) { over = docked; below = null; }
            }
            table.Hovered = table.IsInOwnHand(over) ? over : null;
            // Equipment and the discard top can be inspected.
            table.Inspected = over != null && (table.EquipmentOwnerOf(over) >= 0 || table.IsDiscardTop(over)) ? over : null;

            var equipOwner = table.EquipmentOwnerOf(over);
            // Priority for the hovered player: plate, then seat, then the owner of someone else's
            // equipment card, then the opponent owning the card.
            HoveredPlayer = hitPlate >= 0
                ? hitPlate
                : below != null
                    ? table.Layout.PlayerAtSeat(below.SeatIndex, table.LocalId, table.PlayerCount)
                    : equipOwner >= 0 && equipOwner != table.LocalId
                        ? equipOwner
                        : over != null ? table.OpponentOwnerOf(over) : -1;
            // Runs before the click is handled, so a mode or card that became invalid this frame
            // is cleared before the click can act on it.
            UpdateMarkers(view);

            if (!mouse.leftButton.wasPressedThisFrame || overHud || looking)
            {
                return;
            }
            // Aim mode: the click lands on another player; a click on one of their
            // equipment cards also names that card.
            if (table.SelectedUid != -1 && HoveredPlayer >= 0 && HoveredPlayer != table.LocalId)
            {
                // equipOwner can only equal the hovered player when the click landed on that
                // player's equipment card; only then is the card named as well.
                int nameTarget = equipOwner == HoveredPlayer ? over.Card.Uid : -1;
                // The selection is cleared whether or not the play is accepted, so a refused aim
                // has to be chosen again.
                Report(Session.PlayCard(table.SelectedUid, HoveredPlayer, nameTarget));
                table.SelectedUid = -1;
                return;
            }
            // A store-pick request is answered by clicking a store card.
            if (view.MustRespond && view.RequestKind == RequestKind.StorePick && table.IsStoreCard(over))
            {
                // A store-pick request is answered by clicking a store card; ClickHandCard
                // deliberately ignores hand clicks for it.
                Report(Session.Respond(over.Card.Uid));
                return;
            }
            if (table.IsInOwnHand(over))
            {
                ClickHandCard(over.Card, view);
                return;
            }
            // A click on anything that is not a target, store answer or own hand card drops the
            // current selection.
            table.SelectedUid = -1;
        }

        /// <summary>Hold the right mouse button and drag to look around; release to come back to the felt.</summary>
        private void UpdateLook(Mouse mouse)
        {
            if (mouse.rightButton.wasPressedThisFrame)
            {
                rightDownTime = Time.unscaledTime;
                rightDownPos = mouse.position.ReadValue();
            }

            if (mouse.rightButton.isPressed)
            {
                // Drags shorter than 8 pixels (64 squared) still count as a click, so a shaky
                // right click does not start looking around.
                if (!looking && (mouse.position.ReadValue() - rightDownPos).sqrMagnitude > 64f)
                {
                    looking = true;
                }
                if (looking)
                {
                    Vector2 mouseDelta = mouse.delta.ReadValue();
                    yaw = Mathf.Clamp(yaw + mouseDelta.x * LookSensitivity, -maxYaw, maxYaw);
                    pitch = Mathf.Clamp(pitch - mouseDelta.y * LookSensitivity, -maxPitch, maxPitch);
                }
            }

            if (mouse.rightButton.wasReleasedThisFrame)
            {
                // Only a press released within 0.4 s without turning into a drag counts as the
                // cancel click.
                if (!looking && Time.unscaledTime - rightDownTime < 0.4f)
                {
                    // A click, not a drag: the right button backs out of aiming and sleeving alike.
                    table.SelectedUid = -1;
                    IsSleeving = false;
                }
                looking = false;
            }

            if (!looking)
            {
                // Exponential decay, independent of frame rate. With returnSharpness 6, about e^-3
                // ≈ 5 % of the offset is left after half a second.
                float lerp = Mathf.Exp(-returnSharpness * Time.unscaledDeltaTime);
                yaw *= lerp;
                pitch *= lerp;
            }

            var look = restRotation * Quaternion.Euler(pitch, yaw, 0f);
            // The player's own look always beats an automatic focus.
            float focus = looking ? 0f : FocusWeight();
            if (focus > 0f)
            {
                var parent = viewCamera.transform.parent;
                var toPoint = focusPoint - viewCamera.transform.position;
                // The result becomes a local rotation, so the world direction is moved into the
                // parent's space first.
                var localDirection = parent != null ? parent.InverseTransformDirection(toPoint) : toPoint;
                look = Quaternion.Slerp(look, Quaternion.LookRotation(localDirection, Vector3.up), focus * focusStrength);
            }
            tableLook = look;
            focusAim = focus * focusStrength;
            tableFov = Mathf.Lerp(baseFov, baseFov * focusZoom, focus);
        }

        private void LateUpdate()
        {
            // A linear 0..1 progress over travelSeconds, floored at 0.1 s so a zero setting cannot
            // divide by zero. It is smoothed on the next line.
            camBlend = Mathf.MoveTowards(camBlend, AtTable ? 1f : 0f, Time.unscaledDeltaTime / Mathf.Max(0.1f, travelSeconds));
            float blend = Mathf.SmoothStep(0f, 1f, camBlend);
            var shotPos = shotPosition ?? barCameraPosition;
            var shotLook = shotLookAt ?? barLookAt;

            // The menu camera eases toward its shot, so changes of shot never snap.
            if (!menuShotReady)
            {
                // The first frame snaps to the shot, so the camera does not glide in from the
                // origin.
                menuPosition = shotPos;
                menuLookAt = shotLook;
                menuShotReady = true;
            }
            // Frame-rate independent follow: in 0.1 s it covers 1 - e^-0.26 ≈ 23 % of the
            // remaining distance.
            float follow = 1f - Mathf.Exp(-2.6f * Time.unscaledDeltaTime);
            menuPosition = Vector3.Lerp(menuPosition, shotPos, follow);
            menuLookAt = Vector3.Lerp(menuLookAt, shotLook, follow);
            var menuRot = Quaternion.LookRotation(menuLookAt - menuPosition, Vector3.up);

            // During the glide to the table the camera is lifted a little, peaking halfway.
            viewCamera.transform.localPosition = Vector3.Lerp(menuPosition, restPosition, blend) + Vector3.up * (Mathf.Sin(blend * Mathf.PI) * 0.7f);
            // The lift added just above is sin(blend·π)·0.7: 0 at both ends and 0.7 at blend 0.5.
            var rot = Quaternion.Slerp(menuRot, tableLook, blend);
            var view = table.View;
            // ViewerId is bounds-checked because the view can name no player or a stale one.
            bool groggy = view != null && view.ViewerId >= 0 && view.ViewerId < view.Players.Count && view.Players[view.ViewerId].Drunk;
            if (!groggy)
            {
                swaySince = -1;
            }
            else if (swaySince < 0)
            {
                // Remembers the turn drunkenness was first seen, so the sway can run out even
                // while Drunk stays set.
                swaySince = view.Turn;
            }
            // Sways only once the camera has fully arrived, and for max(2, living players) turns
            // from the first drunk turn. With 5 alive that is 5 turns.
            bool sway = groggy && blend > 0.99f && view.Turn - swaySince < Mathf.Max(2, Rules.AliveCount(view.Players));
            // Fades in or out at 0.5 per second, so a full sway takes 2 s to build or settle.
            swayAmount = Mathf.MoveTowards(swayAmount, sway ? 1f : 0f, Time.unscaledDeltaTime * 0.5f);

            // Drunk makes the world lean – a few slow, lopsided degrees.
            if (swayAmount > 0.001f)
            {
                float t = Time.unscaledTime;
                float s = swayAmount;
                rot *= Quaternion.Euler(
                    Mathf.Sin(t * 0.9f) * 1.2f * s,          // looking down, then up
                    Mathf.Sin(t * 0.6f) * 1.6f * s,          // weaving side to side
                    Mathf.Sin(t * 0.75f) * 2.2f * s);        // and leaning over
            }

            // A faint idle drift, below anything a shot can do.
            float clock = Time.unscaledTime;
            rot *= Quaternion.Euler(Mathf.Sin(clock * 0.31f) * 0.22f, Mathf.Sin(clock * 0.19f + 1.3f) * 0.28f, 0f);

            // The table rumbles with every shot: decaying hand-shake around the view direction.
            if (shake > 0.001f)
            {
                // Squaring keeps weak shakes subtle: strength 0.5 gives a quarter of the full
                // swing.
                float amount = shake * shake;
                rot *= Quaternion.Euler(
                    (Mathf.PerlinNoise(clock * 28f, 1.1f) - 0.5f) * 7f * amount,
                    (Mathf.PerlinNoise(clock * 28f, 2.7f) - 0.5f) * 7f * amount,
                    (Mathf.PerlinNoise(clock * 28f, 4.3f) - 0.5f) * 4f * amount);
                // Decays at 2.4 per second, so a full-strength shake dies out in about 0.42 s.
                shake = Mathf.MoveTowards(shake, 0f, Time.unscaledDeltaTime * 2.4f);
            }

            // A hit lands: a half-second flinch away from the blow that settles back.
            float punchWeight = PunchWeight();
            if (punchWeight > 0.001f)
            {
                // The yaw and roll signs follow punchSide, so the flinch mirrors the side the blow
                // came from.
                rot *= Quaternion.Euler(-4.5f * punchWeight, -3f * punchSide * punchWeight, 4f * punchSide * punchWeight);
            }

            // Out of the game while it goes on: the camera rises and tilts down, and the room loses its colour.
            var meView = table.View;
            // Requires the camera to be fully at the table and the game still running, so a
            // finished game never turns grey.
            bool ghost = blend > 0.99f && meView != null && meView.ViewerId >= 0 && meView.ViewerId < meView.Players.Count
                && meView.Phase != Phase.GameOver && !meView.Players[meView.ViewerId].IsAlive;
            // The out-of-game view takes FocusDuration (2.2 s) to fade fully in or out.
            ghostBlend = Mathf.MoveTowards(ghostBlend, ghost ? 1f : 0f, Time.unscaledDeltaTime / FocusDuration);
            float ghosting = Mathf.SmoothStep(0f, 1f, ghostBlend);
            if (ghosting > 0.001f)
            {
                viewCamera.transform.localPosition += ghostOffset * ghosting;
                // The downward tilt gives way in proportion to focusAim, so a kill focus is not
                // pulled toward the floor.
                rot *= Quaternion.Euler(ghostPitch * ghosting * (1f - focusAim), 0f, 0f);
            }
            viewCamera.transform.localRotation = rot;
            viewCamera.fieldOfView = Mathf.Lerp(baseFov, tableFov, blend);
            // A street shot overrides everything computed above and places the camera in world
            // space, not local space.
            if (streetShot)
            {
                // Another table's view: a fixed shot with the same idle drift.
                var streetRot = Quaternion.Euler(Mathf.Sin(clock * 0.31f) * 0.22f, Mathf.Sin(clock * 0.19f + 1.3f) * 0.28f, 0f);
                viewCamera.transform.SetPositionAndRotation(streetPos, Quaternion.LookRotation(streetLook - streetPos, Vector3.up) * streetRot);
                viewCamera.fieldOfView = streetFov;
                ghosting = 0f;  // your own death never greys out somebody else's table
            }
            // The first read happens before the assignment below, so it always captures the
            // camera's own far plane.
            if (tableFar <= 0f)
            {
                tableFar = viewCamera.farClipPlane;
            }
            viewCamera.farClipPlane = streetShot ? StreetFar : tableFar;
            UpdateGhostGrade(ghosting);
        }

        /// <summary>Frame another table from the given position.</summary>
        public static void SetStreetShot(Vector3 position, Vector3 lookAt, float fov)
        {
            streetShot = true;
            streetPos = position;
            streetLook = lookAt;
            streetFov = fov;
        }

        public static void ClearStreetShot() => streetShot = false;

        /// <summary>Another table is showing.</summary>
        public static bool InStreet => streetShot;

        /// <summary>How far the out-of-game view has taken over: 0 alive .. 1 out.</summary>
        public float GhostBlend => ghostBlend;

        /// <summary>Out of the game: a global volume that desaturates and darkens the view.</summary>
        private void UpdateGhostGrade(float weight)
        {
            // The volume is only built the first time any grey is needed; until then nothing is
            // added to the scene.
            if (ghostVolume == null)
            {
                if (weight <= 0.001f)
                {
                    return;
                }
                var profileObject = new GameObject("BootHillGrade");
                profileObject.transform.SetParent(transform, false);
                ghostVolume = profileObject.AddComponent<Volume>();
                ghostVolume.isGlobal = true;
                // Priority 50 lets this grade win over global volumes with a lower priority.
                ghostVolume.priority = 50f;
                var profile = ScriptableObject.CreateInstance<VolumeProfile>();
                var adjust = profile.Add<ColorAdjustments>(true);
                adjust.saturation.Override(-78f);
                adjust.colorFilter.Override(new Color(1f, 0.9f, 0.74f));
                adjust.contrast.Override(12f);
                adjust.postExposure.Override(-0.25f);
                ghostVolume.sharedProfile = profile;
            }
            ghostVolume.weight = weight;
            // Disabled at zero weight, so an alive player has no grading pass.
            ghostVolume.enabled = weight > 0.001f;
        }

        private void ClickHandCard(CardInstance card, PlayerView view)
        {
            // While a request is open, a hand click never plays a card. Store-pick and DrawPick
            // requests swallow it without an answer.
            if (view.MustRespond)
            {
                // Store-pick requests are answered from the store row (see Update), draw picks
                // elsewhere; any other request takes the clicked hand card.
                if (view.RequestKind != RequestKind.StorePick && view.RequestKind != RequestKind.Draw)
                {
                    Report(Session.Respond(card.Uid));
                }
                return;
            }
            if (IsSleeving)
            {
                IsSleeving = false;
                table.SelectedUid = -1;
                // Sleeve mode and the selection are cleared before the call, so a refused request
                // does not leave sleeve mode on.
                var result = Session.PlayCard(card.Uid, Game.SleeveTarget, -1);
                Report(result);
                if (result.Success)
                {
                    // Replaces the null that Report leaves on success, so the player sees where
                    // the card went.
                    LastMessage = Loc.F("{0} is up your sleeve. Don't get caught.", Loc.T(card.Def.Name, true));
                }
                return;
            }
            if (NeedsTarget(view, card.Def))
            {
                // Clicking the already selected card is the second click.
                bool reselect = table.SelectedUid == card.Uid;
                // A second click backs out — except for the cross (laid out for yourself)
                // and the Whiskey (drunk yourself), whose second click plays them untargeted.
                bool holster = card.Def.Effect == CardEffect.Knife;
                bool cross = card.Def.Effect == CardEffect.Cross;
                bool drink = card.Def.Effect == CardEffect.Beer;
                // The cross plays untargeted only when CanLayCross holds; otherwise the second
                // click just deselects it.
                if (reselect && ((cross && CanLayCross(view)) || drink))
                {
                    table.SelectedUid = -1;
                    Report(Session.PlayCard(card.Uid, -1, -1));
                    return;
                }
                table.SelectedUid = reselect ? -1 : card.Uid;
                LastMessage = reselect ? null : holster ? (AnyoneHogtied(view)
                    ? "Click someone to throw the knife at – or a hogtied player to cut them loose."
                    : "Click someone to throw the knife at: they Dodge or lose a life.")
                    : cross ? (CanLayCross(view)
                        ? "Click a fallen player to raise them – or click the cross again to lay it out for yourself."
                        : "Click a fallen player to raise them for one more turn.")
                    : drink ? "Click someone to hand the Whiskey to – or click it again to drink it yourself."
                    : "Choose a target: click an opponent.";
                return;
            }
            table.SelectedUid = -1;
            Report(Session.PlayCard(card.Uid, -1, -1));
        }

        /// <summary>
        /// Does this card, played right now, need a target player? The cross only when someone can be
        /// raised, the Whiskey only when someone else could drink it.
        /// </summary>
        public static bool NeedsTarget(PlayerView view, CardDef def)
        {
            switch (def.Effect)
            {
                case CardEffect.Duel:
                case CardEffect.Pickpocket:
                case CardEffect.Jail:
                case CardEffect.Wanted:
                case CardEffect.Knife:
                case CardEffect.Mirror:
                case CardEffect.Bribe:
                case CardEffect.StickyFingers:
                case CardEffect.Rattlesnake:
                case CardEffect.HiredGun:
                case CardEffect.Blast:
                    return true;
                case CardEffect.Cross:
                    return view.Players.Any(p => Revivable(p));
                case CardEffect.Beer:
                    // Only other players count, so a Whiskey nobody else can drink is played
                    // untargeted on the first click.
                    return view.Players.Any(p => p.Id != view.ViewerId && CanDrink(view, p));
                default:
                    return false;
            }
        }

        /// <summary>A living player who is missing life, whose ability doesn't rule it out,
        /// while more than two players are alive.</summary>
        private static bool CanDrink(PlayerView view, PublicPlayerInfo p) =>
            p.IsAlive && p.Life < p.MaxLife && !Rules.HasAbility(p, Ability.Giant) && Rules.AliveCount(view.Players) > 2;

        /// <summary>Moves the mouse pointer to a screen position (development helper).</summary>
        public static void DevMovePointer(Vector2 screen)
        {
            var mouse = Mouse.current;
            if (mouse != null)
            {
                InputState.Change(mouse.position, screen);
            }
        }

        /// <summary>Dead, not yet raised, with a role and a character: a cross can raise them.</summary>
        private static bool Revivable(PublicPlayerInfo p) =>
            !p.IsAlive && !p.Revived && p.Role != Role.Marshal && p.Character != null;

        /// <summary>Whether laying the cross out for yourself would be taken:
        /// not after being raised, and never a second one.</summary>
        private static bool CanLayCross(PlayerView view) =>
            view.OwnRole != Role.Marshal && !view.Self.Revived && !Rules.HasEquipment(view.Self, CardEffect.Cross);

        private CardDef SelectedDef(PlayerView view)
        {
            foreach (var card in view.OwnHand)
            {
                if (card.Uid == table.SelectedUid)
                {
                    return card.Def;
                }
            }
            return null;
        }

        /// <summary>
        /// Could this card be aimed at <paramref name="target"/>, and would the game accept it? Other players
        /// only (not self). Dead players are off limits except for the cross; the Whiskey follows the drink rule.
        /// </summary>
        public static bool ValidTarget(PlayerView view, CardDef def, int target)
        {
            // Nothing is ever aimed at the viewer. Cross and Whiskey are checked before the alive
            // test, because a cross is meant for dead players.
            if (def == null || target < 0 || target == view.ViewerId)
            {
                return false;
            }
            if (def.Effect == CardEffect.Cross)
            {
                return Revivable(view.Players[target]);
            }
            if (def.Effect == CardEffect.Beer)
            {
                return CanDrink(view, view.Players[target]);
            }
            if (!view.Players[target].IsAlive)
            {
                return false;
            }
            var all = view.Players;
            switch (def.Effect)
            {
                case CardEffect.Wanted:
                    return !Rules.HasEquipment(all[target], CardEffect.Wanted);
                case CardEffect.Knife:
                    // The player who bribed you is off limits for the knife, unless they are
                    // hogtied and the knife would cut them loose.
                    return view.Self.BribedBy != target || Rules.HasEquipment(all[target], CardEffect.Jail);
                case CardEffect.Duel:
                    return view.Self.BribedBy != target;
                case CardEffect.Mirror:
                    return all[target].Role != Role.Marshal;
                case CardEffect.Bribe:
                    // Refused when the target is bribed by the viewer.
                    return all[target].BribedBy != view.ViewerId && all[target].Role != Role.Marshal;
                case CardEffect.StickyFingers:
                    return all[target].HandCount > 0;
                case CardEffect.Rattlesnake:
                    return !Rules.HasEquipment(all[target], CardEffect.Rattlesnake);
                case CardEffect.HiredGun:
                case CardEffect.Blast:
                    return view.Self.BribedBy != target;
                case CardEffect.Jail:
                    return all[target].Role != Role.Marshal && !Rules.HasAbility(all[target], Ability.Untouchable) && !Rules.HasEquipment(all[target], CardEffect.Jail);
                default:
                    return true;
            }
        }

        private void UpdateMarkers(PlayerView view)
        {
            // Each mode is re-checked every frame and dropped as soon as its conditions fail. This
            // happens, for example, when the turn passes or a request opens.
            bool firing = table.SelectedUid == Game.FireUid;
            if (firing && (!view.IsMyTurn || view.MustRespond || !Rules.CanFire(view.Self, view.Self.ShotsThisTurn, view.Config)))
            {
                table.SelectedUid = -1;
                firing = false;
            }
            bool accusing = table.SelectedUid == Game.AccuseUid;
            if (accusing && (!CanCheatNow(view) || view.OwnAccusedThisTurn))
            {
                table.SelectedUid = -1;
                accusing = false;
            }
            if (IsSleeving && !CanCheatNow(view))
            {
                IsSleeving = false;
            }
            bool cuttingLoose = table.SelectedUid == Game.CutLooseUid;
            if (cuttingLoose && (!view.IsMyTurn || view.Self.Ammo < view.Config.CutLooseCost))
            {
                table.SelectedUid = -1;
                cuttingLoose = false;
            }
            CardDef def = table.SelectedUid >= 0 ? SelectedDef(view) : null;
            // The selected card is no longer in hand (played, discarded or taken), so the
            // selection is dropped.
            if (table.SelectedUid >= 0 && def == null)
            {
                table.SelectedUid = -1;
            }
            foreach (var seat in seatTargets)
            {
                int playerId = table.Layout.PlayerAtSeat(seat.SeatIndex, table.LocalId, table.PlayerCount);
                bool valid = firing
                    ? playerId >= 0 && playerId != view.ViewerId && Rules.CanFireAt(view.Players, view.ViewerId, playerId, view.Self.ShotsThisTurn, view.Config)
                    : accusing
                        ? playerId >= 0 && playerId != view.ViewerId && view.Players[playerId].IsAlive && view.Self.BribedBy != playerId
                        : cuttingLoose
                            ? playerId >= 0 && playerId != view.ViewerId && view.Players[playerId].IsAlive && Rules.HasEquipment(view.Players[playerId], CardEffect.Jail)
                            : def != null && ValidTarget(view, def, playerId);
                // The second flag marks only a valid seat that is also the one under the pointer.
                seat.SetMarker(valid, valid && playerId == HoveredPlayer);
            }
        }

        /// <summary>Draw the revolver to shoot an opponent; a second call lowers it again.</summary>
        public void ToggleFire()
        {
            var view = table.View;
            if (view == null || Session == null)
            {
                return;
            }
            if (table.SelectedUid == Game.FireUid)
            {
                table.SelectedUid = -1;
                LastMessage = null;
                return;
            }
            if (!view.IsMyTurn || view.MustRespond)
            {
                LastMessage = "You can only fire on your turn.";
                return;
            }
            // The shot limit is checked before the empty-revolver test, so an exhausted player
            // gets the limit message rather than the reload hint.
            if (view.Self.ShotsThisTurn >= Rules.ShotLimit(view.Self, view.Config))
            {
                LastMessage = "No more shots this turn.";
                return;
            }
            if (!Rules.CanFire(view.Self, view.Self.ShotsThisTurn, view.Config))
            {
                LastMessage = "Click. Your revolver is empty – load Bullets first.";
                return;
            }
            IsSleeving = false;
            table.SelectedUid = Game.FireUid;
            LastMessage = "Revolver drawn: click an opponent.";
        }

        /// <summary>
        /// Cheat accuse mode: choose someone at the table — right, they lose a life; wrong, <i>you</i>
        /// lose one. One per round.
        /// </summary>
        public void ToggleAccuse()
        {
            var view = table.View;
            if (view == null || Session == null)
            {
                return;
            }
            if (table.SelectedUid == Game.AccuseUid)
            {
                table.SelectedUid = -1;
                LastMessage = null;
                return;
            }
            if (!CanCheatNow(view))
            {
                LastMessage = "Not now – wait until nobody is answering anything.";
                return;
            }
            if (view.OwnAccusedThisTurn)
            {
                LastMessage = "One accusation per round – wait for your next turn.";
                return;
            }
            IsSleeving = false;
            table.SelectedUid = Game.AccuseUid;
            LastMessage = "Who's cheating? Click an opponent. Right – they lose a life. Wrong – you do.";
        }

        /// <summary>
        /// Cut loose mode: pick a hogtied player to free. A knife in hand does it for free;
        /// otherwise it costs a chamber.
        /// </summary>
        public void ToggleCutLoose()
        {
            var view = table.View;
            if (view == null || Session == null)
            {
                return;
            }
            if (table.SelectedUid == Game.CutLooseUid)
            {
                table.SelectedUid = -1;
                LastMessage = null;
                return;
            }
            if (!view.IsMyTurn)
            {
                LastMessage = "Only on your turn.";
                return;
            }
            if (!AnyoneHogtied(view))
            {
                LastMessage = "Nobody is tied up.";
                return;
            }
            // The knife is the free way: prefer arming it over spending ammo.
            foreach (var card in view.OwnHand)
            {
                // Only the first knife in hand is used. With a knife in hand no ammo is ever spent
                // here.
                if (card.Def.Effect == CardEffect.Knife)
                {
                    // While a request is open the knife is neither armed nor explained; the call
                    // does nothing.
                    if (view.MustRespond)
                    {
                        return;
                    }
                    IsSleeving = false;
                    // Clicking cut loose again with the knife armed puts the knife away.
                    table.SelectedUid = table.SelectedUid == card.Uid ? -1 : card.Uid;
                    LastMessage = table.SelectedUid < 0 ? null : "Bowie Knife out: click a hogtied player to cut them loose – no chamber spent.";
                    return;
                }
            }
            if (view.Self.Ammo < view.Config.CutLooseCost)
            {
                LastMessage = "Shooting the ropes off takes a loaded chamber.";
                return;
            }
            IsSleeving = false;
            table.SelectedUid = Game.CutLooseUid;
            LastMessage = "Click a hogtied player to shoot their ropes off (1 chamber). Everyone will see whose side you're on.";
        }

        /// <summary>
        /// May the local player bluff or cheat right now? Only in the play phase, never while someone is
        /// answering something, only while alive and not hogtied.
        /// </summary>
        public static bool CanCheatNow(PlayerView view) =>
            view != null && view.Phase == Phase.Playing && !view.MustRespond && view.Self.IsAlive && !Rules.HasEquipment(view.Self, CardEffect.Jail);

        /// <summary>Some other living player at the table is hogtied.</summary>
        public static bool AnyoneHogtied(PlayerView view)
        {
            foreach (var other in view.Players)
            {
                if (other.IsAlive && other.Id != view.ViewerId && Rules.HasEquipment(other, CardEffect.Jail))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Bluff mode: the next card you click is not played but slipped into your sleeve.
        /// Toggle on, toggle off.
        /// </summary>
        public void ToggleSleeve()
        {
            var view = table.View;
            if (view == null || Session == null)
            {
                return;
            }
            if (IsSleeving)
            {
                IsSleeving = false;
                LastMessage = null;
                return;
            }
            if (!CanCheatNow(view))
            {
                LastMessage = "Not now – wait until nobody is answering anything.";
                return;
            }
            // A negative uid means the sleeve is empty; only one card can be hidden at a time.
            if (view.OwnSleeveUid >= 0)
            {
                LastMessage = "Something is already up your sleeve.";
                return;
            }
            table.SelectedUid = -1;
            IsSleeving = true;
            LastMessage = "Click an item to slip it up your sleeve. Everyone sees you fiddle, nobody sees what.";
        }

        private void Report(ActionResult result) =>
            LastMessage = result.Success ? null : result.Error;

        /// <summary>Look sensitivity, clamped and saved to the player's preferences.</summary>
        public float LookSensitivity
        {
            get => lookSensitivity;
            set
            {
                // Clamped to 0.03..0.4 and written to preferences on every set, including during a
                // slider drag.
                lookSensitivity = Mathf.Clamp(value, 0.03f, 0.4f);
                PlayerPrefs.SetFloat(SensitivityKey, lookSensitivity);
            }
        }

        public const string SensitivityKey = "dc.lookSensitivity";

        private const float DefaultSensitivity = 0.12f;

        public static float DefaultLookSensitivity => DefaultSensitivity;

        [Header("Looking around")]
        [SerializeField] private float lookSensitivity = DefaultSensitivity;
        [SerializeField] private float maxYaw = 75f;
        [SerializeField] private float maxPitch = 30f;

        /// <summary>How quickly the camera relaxes back to facing forwards.</summary>
        [SerializeField] private float returnSharpness = 6f;

        /// <summary>
        /// A shot for the camera to rest on instead of the bar while not at the table;
        /// null values fall back to the bar shot.
        /// </summary>
        public void SetMenuShot(Vector3? position, Vector3? lookAt)
        {
            shotPosition = position;
            shotLookAt = lookAt;
        }

        [Header("Lobby shot (menu / waiting room): the camera looks at the bar")]
        [SerializeField] private Vector3 barCameraPosition = new Vector3(-0.6f, 1.75f, -0.2f);

        [SerializeField] private Vector3 barLookAt = new Vector3(-4f, 1.3f, 3.6f);

        /// <summary>Per-scene shot override; null rests on the bar.</summary>
        private Vector3? shotPosition;
        private Vector3? shotLookAt;
        private Vector3 menuPosition;
        private Vector3 menuLookAt;
        private bool menuShotReady;

        private Vector3 restPosition;

        /// <summary>Seconds used to glide from the current camera to the table.</summary>
        [SerializeField] private float travelSeconds = 1.8f;

        private Quaternion tableLook;
        private float tableFov;
        private float camBlend;
        private float baseFov;

        /// <summary>Where the camera is turning: a world point, and for how long it lingers.</summary>
        private Vector3 focusPoint;

        /// <summary>
        /// Starting far in the past keeps the focus and punch weights at zero until the first
        /// event.
        /// </summary>
        private float focusStart = -10f;
        private float punchStart = -10f;

        /// <summary>The turn at which the local player was first seen drunk, or -1.</summary>
        private int swaySince = -1;
        private float focusLength = FocusDuration;

        /// <summary>How strongly the camera is currently turned toward the focus point.</summary>
        private float focusAim;
        private float focusStrength = 0.85f;
        private float focusZoom = 0.6f;
        private const float FocusDuration = 2.2f;

        /// <summary>Camera shake 0..1, fed by gunfire; squared for the feel.</summary>
        private float shake;

        /// <summary>Which way <see cref="Punch"/>'s blow came from (-1 left, 1 right).</summary>
        private float punchSide;

        /// <summary>How strong the drunk sway is right now (0..1, eased).</summary>
        private float swayAmount;

        /// <summary>Far plane for the table view, taken from the camera on first use.</summary>
        private float tableFar;

        private const float StreetFar = 700f;

        /// <summary>
        /// Street shot state is static: SetStreetShot and ClearStreetShot affect every TableInput
        /// at once.
        /// </summary>
        private static bool streetShot;
        private static Vector3 streetPos;
        private static Vector3 streetLook;
        /// <summary>
        /// Used only after SetStreetShot, which always overwrites it.
        /// </summary>
        private static float streetFov = 48f;

        private float ghostBlend;
        private Volume ghostVolume;

        [Header("Boot Hill (local player out)")]
        [SerializeField] private Vector3 ghostOffset = new Vector3(0f, 1.55f, -1.15f);
        [SerializeField] private float ghostPitch = 27f;
    }
}
