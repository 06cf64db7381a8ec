using System.Collections.Generic;
using UnityEngine;

namespace QuaviVex.Presentation
{
    /// <summary>
    /// Drives the visual rig on top of the animations – adds the light,
    /// always-on behaviour (a soft breath, a head that turns toward whatever you're
    /// holding, a reaction when something goes wrong) and reports back where it has
    /// placed the characters' hands and head so dealt cards and poker chips start exactly
    /// there instead of teleporting in.
    ///
    /// It only ever rotates bone transforms, and only by the difference to whatever the
    /// body does on its own, so it keeps the scale factor the root views fit the avatar
    /// to.
    /// </summary>
    public class CharacterView : MonoBehaviour
    {
        [SerializeField] private Transform body;
        [SerializeField] private Transform head;

        private Quaternion headRest, bodyRest;
        private float phase;

        public const float WristHeight = 0.05f;
        public const float WristBack = 0.19f;

        /// <summary>
        /// Roughly how tall the avatar stands (1.0 ≈ sitting height), for placing anything
        /// that has to end up by their head rather than by their chest.
        /// </summary>
        public float Size { get; private set; } = 1f;

        /// <summary>The avatar's width and depth at a given height in <paramref name="frame"/>,
        /// in metres, and whether there *is* an avatar in there to measure.</summary>
        /// <remarks>
        /// Read from the skinned mesh itself, the only place the body's *actual* silhouette
        /// lives at that height. The arms are left out: what's wanted is the chest the rope
        /// goes round.
        /// </remarks>
        public bool MeasureSlice(Transform frame, float y, float halfBand, bool headPart,
                                 out float halfWidth, out float front, out float back)
        {
            halfWidth = front = back = 0f;
            var skin = GetComponentInChildren<SkinnedMeshRenderer>();
            if (skin == null || skin.sharedMesh == null) return false;
            if (!skin.sharedMesh.isReadable)
            {
                // warnedUnreadable is static, so the warning shows once for all instances, not
                // once per character.
                if (!warnedUnreadable) Debug.LogWarning(
                    $"[QuaviVex] {skin.sharedMesh.name} isn't readable – rope sizes " +
                    "fall back to defaults.");
                warnedUnreadable = true;
                return false;
            }
            // Built once and cached. Each vertex is sorted by its first bone weight only: 2 under
            // the head, 1 under the body but outside the clavicles and upper arms, otherwise 0.
            if (vertexPart == null)
            {
                var weights = skin.sharedMesh.boneWeights;
                var skeleton = skin.bones;
                vertexPart = new sbyte[skin.sharedMesh.vertexCount];
                if (weights.Length != vertexPart.Length) return false;
                for (int i = 0; i < weights.Length; i++)
                {
                    var bone = skeleton[weights[i].boneIndex0];
                    if (bone == null) continue;
                    if (bone == head || bone.IsChildOf(head)) vertexPart[i] = 2;
                    else if (bone.IsChildOf(body)
                        && !bone.name.StartsWith("Clavicle")
                        && !(armUpper != null && bone.IsChildOf(armUpper))
                        && !(armUpperL != null && bone.IsChildOf(armUpperL)))
                        vertexPart[i] = 1;
                }
            }
            bakedMesh ??= new Mesh();
            skin.BakeMesh(bakedMesh, useScale: true);       // the mesh's *current* pose
            var verts = bakedMesh.vertices;
            if (verts.Length != vertexPart.Length) return false;
            // BakeMesh with useScale already applies the renderer's scale to the vertices, so only
            // its position and rotation are added here. A full localToWorldMatrix would scale them
            // twice.
            var toBody = frame.worldToLocalMatrix
                       * Matrix4x4.TRS(skin.transform.position, skin.transform.rotation, Vector3.one);
            sbyte wanted = headPart ? (sbyte)2 : (sbyte)1;
            sliceX.Clear(); sliceZ.Clear();
            for (int i = 0; i < verts.Length; i++)
            {
                if (vertexPart[i] != wanted) continue;
                var p = toBody.MultiplyPoint3x4(verts[i]);
                if (Mathf.Abs(p.y - y) <= halfBand)
                {
                    // Taking |x| folds both sides together, so halfWidth is measured from the
                    // frame's own x = 0.
                    sliceX.Add(Mathf.Abs(p.x));
                    sliceZ.Add(p.z);
                }
            }
            // Fewer than six vertices in the band counts as nothing to measure, and the outputs
            // stay zero.
            if (sliceX.Count < 6) return false;
            sliceX.Sort(); sliceZ.Sort();
            // Near-top percentiles rather than the extremes, so a few stray vertices don't set the
            // size. With 51 samples, halfWidth is index 47 and front is index 48 of the sorted
            // lists, while back is index 2.
            halfWidth = sliceX[(int)((sliceX.Count - 1) * 0.94f)];
            front     = sliceZ[(int)((sliceZ.Count - 1) * 0.96f)];
            back      = sliceZ[(int)((sliceZ.Count - 1) * 0.04f)];
            return true;
        }

        private void Awake()
        {
            // The rig's own Attach_ bandana, holster and pouch meshes are hidden: our own
            // attached visuals are what the player should see.
            foreach (var filter in GetComponentsInChildren<MeshFilter>(true))
                if (filter.name.Contains("Attach_")
                    && (filter.name.Contains("Bandana") || filter.name.Contains("Holster")
                        || filter.name.Contains("Pouch")))
                    filter.gameObject.SetActive(false);
            headRest = head.localRotation;
            bodyRest = body.localRotation;
            // The rotation from each bone to the root at rest. Attach uses them so attached
            // visuals line up with the root rather than with the bone's own axes.
            bodyFrame = Quaternion.Inverse(body.rotation) * transform.rotation;
            headFrame = Quaternion.Inverse(head.rotation) * transform.rotation;
            // Head-to-body distance against 0.47 m. A distance of 0.47 gives 1.0 and 0.6 gives
            // about 1.28; anything under 0.33 or over 0.705 clamps to 0.7 or 1.5.
            Size = Mathf.Clamp(Vector3.Distance(head.position, body.position) / 0.47f, 0.7f, 1.5f);
            phase = Random.value * 10f;
            // footRest is 0 here until SetFootRest is called.
            PoseLegs();

            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.name == "Shoulder_R") armUpper = t;
                else if (t.name == "Elbow_R") armLower = t;
                else if (t.name == "Hand_R") armHand = t;
                else if (t.name == "Shoulder_L") armUpperL = t;
                else if (t.name == "Elbow_L") armLowerL = t;
                else if (t.name == "Hand_L") armHandL = t;
            // The right arm is all or nothing. Without any one of its bones, HasArm is false.
            if (armUpper == null || armLower == null || armHand == null) armUpper = armLower = armHand = null;
            else
            {
                // The hands come up oversized against the rest of the body, so they're
                // scaled down.
                armHand.localScale *= handScale;
                // Awake runs once, so the scale isn't compounded.
                if (armHandL != null) armHandL.localScale *= handScale;
                upperRest = armUpper.localRotation;
                lowerRest = armLower.localRotation;
                handRest = armHand.localRotation;
                armLength = Vector3.Distance(armUpper.position, armLower.position)
                          + Vector3.Distance(armLower.position, armHand.position);
                if (armUpperL == null || armLowerL == null || armHandL == null)
                    armUpperL = armLowerL = armHandL = null;
                else
                {
                    upperRestL = armUpperL.localRotation;
                    lowerRestL = armLowerL.localRotation;
                    handRestL = armHandL.localRotation;
                }
                // The first habit after a few seconds.
                habitTimer = Random.value * 8f + 3f;
                foreach (var hand in new[] { armHand, armHandL })
                {
                    // Set before the left hand's bones are added, so indices below rightFingers
                    // belong to the right hand.
                    if (hand == armHandL) rightFingers = fingers.Count;   // which are the right hand's
                    if (hand == null) continue;
                    foreach (var t in hand.GetComponentsInChildren<Transform>(true))
                    {
                        if (t.name.StartsWith("IndexFinger_01")) { if (hand == armHand) indexR = t; else indexL = t; }
                        else if (t.name.StartsWith("Thumb_01")) { if (hand == armHand) thumbR = t; else thumbL = t; }
                    }
                    foreach (var t in hand.GetComponentsInChildren<Transform>(true))
                    {
                        // The finger bones, except the tips.
                        if (!t.name.StartsWith("Finger_0")
                            && !t.name.StartsWith("IndexFinger_0")) continue;
                        if (t.name.Contains("_04")) continue;
                        // The relaxed pose: a quarter of the authored curl about local Z.
                        var e = t.localEulerAngles;
                        // Wraps the angle into -180..180 first, so 350° quarters to -2.5° instead
                        // of 87.5°.
                        float z = e.z > 180f ? e.z - 360f : e.z;
                        // The third value is the quarter curl. A weight of 1 in LateUpdate goes
                        // fully to it.
                        fingers.Add((t, t.localRotation, Quaternion.Euler(e.x, e.y, z * 0.25f)));
                    }
                }
                // Without a left hand, every finger belongs to the right hand.
                if (armHandL == null) rightFingers = fingers.Count;
                // Stored in local space so HandsOffset stays correct when the character moves or
                // turns.
                restHandsLocal = transform.InverseTransformPoint(HandsMid());
            }
        }

        Vector3 HandsMid()
        {
            return armHandL != null ? (armHand.position + armHandL.position) * 0.5f : armHand.position;
        }

        /// <summary>Height of the soles above the root pivot, measured where the feet rest.</summary>
        public void SetFootRest(float heightAboveRoot)
        {
            footRest = heightAboveRoot;
            PoseLegs();
        }

        bool standing;

        public bool Standing => standing;

        /// <summary>How far the standing soles reach below the root, in metres – what the
        /// character has to be lifted by to stand on the ground. Zero when not standing.</summary>
        public float StandingLift { get; private set; }

        /// <summary>Puts the feet where they stand rather than where they're resting.
        /// Left false for the seated and floor poses, which are what the models are
        /// rigged for.</summary>
        public void SetStanding(bool on)
        {
            standing = on;
            PoseLegs();

            StandingLift = 0f;
            // Needs all six leg bones. The ankles are entries 2 and 5.
            if (!on || legRest.Count < 6) return;
            float lowest = float.MaxValue;
            float soleOff = 0.075f * transform.lossyScale.y;
            foreach (int i in new[] { 2, 5 })   // the two ankles
                lowest = Mathf.Min(lowest, Vector3.Dot(
                    legRest[i].Item1.position - transform.position, transform.up) - soleOff);
            // Ankle height above the root, less the scaled 0.075 sole. At scale 1, an ankle 0.02
            // above the root gives lowest -0.055 and a lift of 0.055.
            StandingLift = Mathf.Max(0f, -lowest);
        }

        // Each leg solved at the knee and planted on the floor at that model's own
        // leg length.
        void PoseLegs()
        {
            Transform Find(string id)
            {
                foreach (var t in GetComponentsInChildren<Transform>(true))
                    if (t.name == id) return t;
                return null;
            }

            // The pose the prefab is authored in stays as the resting pose, and every
            // solve starts again from it.
            if (legRest.Count == 0)
                foreach (string id in new[] { "UpperLeg_R", "LowerLeg_R", "Ankle_R", "UpperLeg_L", "LowerLeg_L", "Ankle_L" })
                {
                    var t = Find(id);
                    if (t == null) { legRest.Clear(); return; }
                    legRest.Add((t, t.localRotation));
                }
            // Every solve starts again from the authored pose, so repeated calls don't compound.
            foreach (var (t, r) in legRest) t.localRotation = r;
            var hips = Find("Hips");
            if (hips == null) return;

            var fwd = transform.forward;
            var up = transform.up;
            var right = transform.right;
            for (int side = 0; side < 2; side++)
            {
                var thigh = legRest[side * 3].Item1;
                var shin = legRest[side * 3 + 1].Item1;
                var foot = legRest[side * 3 + 2].Item1;
                var toe = Find(side == 0 ? "Ball_R" : "Ball_L");

                float thighLen = Vector3.Distance(thigh.position, shin.position);
                float shinLen = Vector3.Distance(shin.position, foot.position);
                // The side the avatar's own hips say this leg is on, so the legs are always
                // split off that way rather than crossed.
                float hipSide = Vector3.Dot(thigh.position - hips.position, right) >= 0 ? 1f : -1f;
                if (standing)
                {
                    // Tilted slightly outward, the shin straight down under the knee and the
                    // toe pointed forward.
                    const float lean = 0.07f;
                    var lowered = (-up + right * hipSide * lean).normalized;
                    var newShin = thigh.position + lowered * thighLen;
                    var standFoot = newShin - up * shinLen + fwd * 0.015f;
                    // Thigh first, because the shin and foot positions read afterwards already
                    // follow it.
                    thigh.rotation = Quaternion.FromToRotation(shin.position - thigh.position, newShin - thigh.position) * thigh.rotation;
                    shin.rotation = Quaternion.FromToRotation(foot.position - shin.position, standFoot - shin.position) * shin.rotation;
                    if (toe != null)
                        foot.rotation = Quaternion.FromToRotation(toe.position - foot.position,
                            (fwd - up * 0.25f).normalized) * foot.rotation;
                    continue;
                }

                // Thighs forward, tipped 12° down and a little outward.
                const float tilt = 12f * Mathf.Deg2Rad;
                float soleClearance = 0.075f * transform.lossyScale.y;
                // About 0.98 forward and 0.21 down before the 0.08 outward part and the
                // normalizing.
                var lower = (fwd * Mathf.Cos(tilt) - up * Mathf.Sin(tilt) + right * hipSide * 0.08f).normalized;   // between forward and down
                var target = thigh.position + lower * thighLen;
                float chairScale = transform.lossyScale.y;
                // The shin drops toward the floor, clamped between just over half and all of
                // its length; whatever is left of it goes forward.
                float drop = Mathf.Clamp(-(Vector3.Dot(transform.position - target, up)
                                           + footRest * chairScale + soleClearance), shinLen * 0.55f, shinLen);
                float lift = Mathf.Sqrt(Mathf.Max(0f, shinLen * shinLen - drop * drop));
                var newFoot = target - up * drop + fwd * lift + right * hipSide * 0.01f;
                thigh.rotation = Quaternion.FromToRotation(shin.position - thigh.position, target - thigh.position) * thigh.rotation;
                shin.rotation = Quaternion.FromToRotation(foot.position - shin.position, newFoot - shin.position) * shin.rotation;
                // The toe runs forward and a little down.
                if (toe != null)
                    foot.rotation = Quaternion.FromToRotation(toe.position - foot.position,
                        (fwd - up * 0.25f).normalized) * foot.rotation;
            }
        }

        bool holdingCards;

        /// <summary>True while holding the hand of cards.</summary>
        public void SetHoldingCards(bool holding) { holdingCards = holding; }

        /// <summary>How far the hands' midpoint has moved from where it rests, in world
        /// space; zero without an arm.</summary>
        public Vector3 HandsOffset { get; private set; }

        /// <summary>Where the right hand reaches for, weighted by <see cref="ArmWeight"/>.</summary>
        public Vector3 ArmTarget { get; set; }

        /// <summary>How strongly the right arm answers <see cref="ArmTarget"/>, 0..1.</summary>
        public float ArmWeight { get; set; }

        /// <summary>How far the arms hang along the body rather than resting on the table
        /// – 0 not at all, 1 fully down. Standing characters always hang them.</summary>
        public float HangArms { get; set; }

        /// <summary>Forward swing of the hanging arms along the body's facing, -1..1; the
        /// left arm swings the opposite way.</summary>
        public float ArmSwing { get; set; }

        /// <summary>How far the right hand's fingers keep their curl – 0 relaxed, 1 fully.
        /// The left hand isn't affected.</summary>
        public float RightGrip { get; set; }

        /// <summary>Lean sideways about the body's facing, degrees.</summary>
        public float Lean { get; set; }

        /// <summary>Tilts the head forward or back, degrees.</summary>
        public float HeadTilt { get; set; }

        public bool HasArm => armHand != null;
        public float ArmLength => armLength > 0f ? armLength : 0.45f;

        public Vector3 HeadPosition => head.position + transform.up * 0.1f;

        public Vector3 MouthPosition => head.position + transform.up * 0.02f + transform.forward * 0.1f;
        public Vector3 ShoulderPosition => armUpper != null ? armUpper.position
                                           : HeadPosition - transform.up * 0.3f + transform.right * 0.18f;

        /// <summary>Where the palm is now (not at the fingertips).</summary>
        public Vector3 PalmPosition
        {
            get
            {
                if (armHand == null)
                    return HeadPosition - transform.up * 0.45f + transform.forward * 0.35f + transform.right * 0.12f;
                // 0.07 past the wrist along the forearm, matching what ReachTo takes off.
                return armHand.position + (armHand.position - armLower.position).normalized * 0.07f;
            }
        }

        public void Setup(Transform bodyBone, Transform headBone)
        {
            body = bodyBone;
            head = headBone;
        }

        /// <summary>Parents a visual to one of the body parts, where the figure's own shoulders and neck
        /// are – so a rope or a bandana stays where the avatar's head and chest are rather than being
        /// sized against them.</summary>
        public Transform Attach(bool toHead, string name)
        {
            var part = toHead ? head : body;
            var attach = new GameObject(name).transform;
            attach.SetParent(part, false);
            attach.localRotation = toHead ? headFrame : bodyFrame;
            // The body's scale sits above this; strip it off again or
            // the rope and the bandana would grow with the character.
            attach.localScale = Vector3.one;
            var lossy = attach.lossyScale;
            attach.localScale = new Vector3(1f / lossy.x, 1f / lossy.y, 1f / lossy.z);
            return attach;
        }

        /// <summary>True while the hands are tied behind the back.</summary>
        public bool Tied { get; set; }

        /// <summary>Turns the head toward a world position.</summary>
        public void LookAt(Vector3 worldPoint)
        {
            lookTarget = worldPoint;
            hasLookTarget = true;
        }

        /// <summary>Stops tracking and faces forward.</summary>
        public void LookAhead() { hasLookTarget = false; }

        /// <summary>A flinch, then back to rest.</summary>
        public void Hit() { hitTimer = HitDuration; }

        /// <summary>A small nod.</summary>
        public void Nod() { nodTimer = NodDuration; }

        public void SetDead(bool isDead) { dead = isDead; }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            float time = Time.time + phase;
            var up = transform.up;
            var right = transform.right;
            var fwd = transform.forward;

            hitTimer = Mathf.Max(0f, hitTimer - dt);
            // Half a sine over HitDuration: 0 at both ends and 12° at 0.275 s.
            float flinch = hitTimer > 0f ? Mathf.Sin(hitTimer / HitDuration * Mathf.PI) * 12f : 0f;
            deadBlend = Mathf.MoveTowards(deadBlend, dead ? 1f : 0f, dt * 1.2f);
            float slump = Mathf.SmoothStep(0f, 1f, deadBlend);
            float breath = dead ? 0f : Mathf.Sin(time * 1.7f) * 1.2f;

            // Everything below is applied on top of the current rotation, so the bones go back to
            // their rest pose first. Without this the turns would add up frame after frame.
            body.localRotation = bodyRest;
            if (armHand != null)
            {
                armUpper.localRotation = upperRest;
                armLower.localRotation = lowerRest;
                armHand.localRotation = handRest;
            }
            if (armHandL != null)
            {
                armUpperL.localRotation = upperRestL;
                armLowerL.localRotation = lowerRestL;
                armHandL.localRotation = handRestL;
            }

            tableBlend = Mathf.MoveTowards(tableBlend, !holdingCards && !dead && !standing ? 1f : 0f, dt * 2.5f);
            tieBlend = Mathf.MoveTowards(tieBlend, Tied && !dead ? 1f : 0f, dt * 2.2f);
            float tie = Mathf.SmoothStep(0f, 1f, tieBlend);
            // Any habit fades out when the hands leave the table, the body slumps, the wrists are
            // tied or the arm reaches. An ArmWeight of 0.25 or more removes it fully.
            float habit = UpdateHabit(dt) * Mathf.SmoothStep(0f, 1f, tableBlend) * (1f - slump) * (1f - tie)
                        * (1f - Mathf.Clamp01(ArmWeight * 4f));
            // The fingers get 55% of the relaxing blend off the table and all of it on the table.
            float relax = Mathf.Lerp(0.55f, 1f, tableBlend) * (1f - slump) * (1f - tie);

            for (int i = 0; i < fingers.Count; i++)
            {
                var (bone, rest, relaxed) = fingers[i];
                float weight = relax;
                if (habitShown == Habit.Drum && i < rightFingers)
                    weight *= 1f - 0.75f * habit * Mathf.Max(0f, Mathf.Sin(time * 15f - i * 1.3f));
                if (i < rightFingers)
                    weight *= 1f - Mathf.Clamp01(RightGrip);
                bone.localRotation = Quaternion.Slerp(rest, relaxed, weight);
            }

            // Tied up, every so often a short struggle against the rope.
            float struggle = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(time * 0.9f)), 10f) * tie;
            float twist = Mathf.Sin(time * 19f) * 7f * struggle;
            bool chin = habitShown == Habit.ChinLeft || habitShown == Habit.ChinRight;
            float hunch = habit * (chin ? 18f : habitShown == Habit.Clasp ? 4f : 0f);
            var bodyTurn = Quaternion.AngleAxis(-flinch + slump * 52f + breath + tie * 6f + hunch, right)
                         * Quaternion.AngleAxis(-slump * 10f - Lean + twist * 0.5f, fwd)
                         * Quaternion.AngleAxis(twist, up);
            body.rotation = bodyTurn * body.rotation;

            head.localRotation = headRest;
            var look = Quaternion.identity;
            if (hasLookTarget && !dead)
            {
                var toTarget = lookTarget - head.position;
                var flat = Vector3.ProjectOnPlane(toTarget, up);
                // With the target almost straight above or below, the yaw has no useful direction,
                // so the look is skipped within 0.25 m horizontally.
                if (flat.sqrMagnitude > MinLookDistance * MinLookDistance)
                {
                    float yaw = Vector3.SignedAngle(Vector3.ProjectOnPlane(fwd, up), flat, up);
                    // Right behind: keep turning the way the head already is rather than flipping.
                    if (Mathf.Abs(yaw) > 150f && lookYaw != 0f)
                        yaw = Mathf.Abs(yaw) * Mathf.Sign(lookYaw);
                    lookYaw = Mathf.Clamp(yaw, -maxHeadYaw, maxHeadYaw);
                    // A target above gives a negative angle about right, which turns the head up.
                    // Only 60% of the clamped ±25° reaches the head.
                    float pitch = Mathf.Clamp(-Mathf.Atan2(Vector3.Dot(toTarget, up), flat.magnitude) * Mathf.Rad2Deg, -25f, 25f);
                    look = Quaternion.AngleAxis(lookYaw, up) * Quaternion.AngleAxis(pitch * 0.6f, right);
                }
            }
            float alive = 1f - slump;
            look = look * Quaternion.AngleAxis(Mathf.Sin(time * 0.43f) * 3f * alive, up)
                        * Quaternion.AngleAxis(Mathf.Sin(time * 0.7f) * 1.5f * alive, right);
            // Frame-rate independent easing. At lookSpeed 5 and 60 fps, each frame covers about 8%
            // of the remaining gap, or roughly 63% within 0.2 s.
            headOffset = Quaternion.Slerp(headOffset, look, 1f - Mathf.Exp(-lookSpeed * dt));

            nodTimer = Mathf.Max(0f, nodTimer - dt);
            // One full sine over NodDuration, with the amplitude falling with the time left. A
            // quarter of the way through the head is 6.75° forward; at three quarters it is 2.25°
            // the other way.
            float nod = nodTimer > 0f
                ? Mathf.Sin((1f - nodTimer / NodDuration) * Mathf.PI * 2f) * 9f * (nodTimer / NodDuration)
                : 0f;
            float chinSide = habitShown == Habit.ChinRight ? 1f : habitShown == Habit.ChinLeft ? -1f : 0f;
            var chinTilt = Quaternion.AngleAxis(-chinSide * 7f * habit, fwd)
                         * Quaternion.AngleAxis(4f * habit * Mathf.Abs(chinSide), right);
            // The head's rest is local, so it already carries the body turn applied above. The
            // body has to be turned before the head.
            head.rotation = Quaternion.AngleAxis(-HeadTilt + nod, right) * chinTilt * headOffset * head.rotation;

            // Hands resting on the table, and the habits played out there.
            if (armHand != null && tableBlend > 0.001f)
            {
                // Flattened against world up, since the felt sits at a fixed world height.
                var flatFwd = Vector3.ProjectOnPlane(fwd, Vector3.up).normalized;
                var felt = transform.position + flatFwd * tableReach;
                felt.y = tableTopHeight;
                float onTable = Mathf.SmoothStep(0f, 1f, tableBlend);
                var rightPalm = felt + right * 0.17f;
                var leftPalm = felt - right * 0.17f;
                Vector3? rightPole = null, leftPole = null;
                if (habit > 0.001f)
                {
                    var chinPoint = head.position - up * 0.12f * Size + flatFwd * 0.05f * Size;
                    var pole = Vector3.down + flatFwd * 0.9f;
                    switch (habitShown)
                    {
                        case Habit.ChinRight:
                            rightPalm = Vector3.Lerp(rightPalm, chinPoint + right * 0.01f * Size, habit);
                            rightPole = pole + right * 0.3f;
                            break;
                        case Habit.ChinLeft:
                            leftPalm = Vector3.Lerp(leftPalm, chinPoint - right * 0.01f * Size, habit);
                            leftPole = pole - right * 0.3f;
                            break;
                        case Habit.Drum:
                            rightPalm += (flatFwd * 0.03f + Vector3.up * 0.012f) * habit;
                            break;
                        case Habit.Clasp:
                        {
                            var clasp = felt + flatFwd * 0.04f + Vector3.up * 0.035f;
                            rightPalm = Vector3.Lerp(rightPalm, clasp + right * 0.05f, habit);
                            leftPalm = Vector3.Lerp(leftPalm, clasp - right * 0.05f, habit);
                            break;
                        }
                    }
                }
                // Blends from where the palm is after the rest reset, so an onTable of 0 leaves
                // the arm as it is.
                ReachTo(armUpper, armLower, armHand, Vector3.Lerp(PalmPosition, rightPalm, onTable), right, rightPole);
                if (armHandL != null)
                    ReachTo(armUpperL, armLowerL, armHandL,
                        Vector3.Lerp(PalmOf(armHandL, armLowerL), leftPalm, onTable), -right, leftPole);
                float clasped = habitShown == Habit.Clasp ? habit : 0f;
                var rightFingerDir = (flatFwd * 0.85f - right * (0.3f + 0.6f * clasped) - Vector3.up * 0.15f).normalized;
                var leftFingerDir = (flatFwd * 0.85f + right * (0.3f + 0.6f * clasped) - Vector3.up * 0.15f).normalized;
                float lay = onTable * (1f - tie);
                // The flat lay is reduced while the arm reaches or the chin habit plays. The chin
                // pose is layered on afterwards.
                LayHand(armHand, indexR, thumbR, rightFingerDir, -right,
                    lay * (1f - Mathf.Clamp01(ArmWeight * 4f)) * (1f - (habitShown == Habit.ChinRight ? habit : 0f)));
                if (armHandL != null)
                    LayHand(armHandL, indexL, thumbL, leftFingerDir, right,
                        lay * (1f - (habitShown == Habit.ChinLeft ? habit : 0f)));
                if (habitShown == Habit.ChinRight)
                    LayHand(armHand, indexR, thumbR,
                        (flatFwd * 0.6f + Vector3.up * 0.5f - right * 0.4f).normalized, right, habit);
                else if (habitShown == Habit.ChinLeft && armHandL != null)
                    LayHand(armHandL, indexL, thumbL,
                        (flatFwd * 0.6f + Vector3.up * 0.5f + right * 0.4f).normalized, -right, habit);
            }

            // Wrists together behind the back.
            if (armHand != null && tie > 0.001f)
            {
                var flatFwd = Vector3.ProjectOnPlane(fwd, Vector3.up).normalized;
                // Uses the same WristHeight and WristBack, scaled by Size, that outside code reads
                // to put the rope at the wrists.
                var wrists = body.position + Vector3.up * WristHeight * Size - flatFwd * WristBack * Size;
                var pole = Vector3.down * 0.3f - flatFwd * 0.9f;
                ReachTo(armUpper, armLower, armHand,
                    Vector3.Lerp(PalmPosition, wrists + right * 0.04f, tie), right, pole + right * 0.6f);
                if (armHandL != null)
                    ReachTo(armUpperL, armLowerL, armHandL,
                        Vector3.Lerp(PalmOf(armHandL, armLowerL), wrists - right * 0.04f, tie), -right, pole - right * 0.6f);
            }

            // Standing forces the arms fully down, whatever HangArms says.
            float hang = standing ? 1f : Mathf.Clamp01(HangArms);
            if (armHand != null && hang > 0.001f && !dead)
            {
                var flatFwd = Vector3.ProjectOnPlane(fwd, Vector3.up).normalized;
                var swing = flatFwd * Mathf.Clamp(ArmSwing, -1f, 1f) * 0.11f * Size;
                // Aims 0.9 of the arm length below the shoulder, so the clamped solve keeps the
                // elbow slightly bent.
                var rightHang = armUpper.position - up * ArmLength * 0.9f + right * 0.08f * Size
                              + flatFwd * 0.04f * Size + swing;
                ReachTo(armUpper, armLower, armHand,
                    Vector3.Lerp(PalmPosition, rightHang, hang), right, Vector3.back + right * 0.4f);
                if (armHandL != null)
                {
                    // The left arm's own length, since armLength is measured on the right arm
                    // only.
                    float leftLength = Vector3.Distance(armUpperL.position, armLowerL.position)
                                     + Vector3.Distance(armLowerL.position, armHandL.position);
                    var leftHang = armUpperL.position - up * leftLength * 0.9f - right * 0.08f * Size
                                 + flatFwd * 0.04f * Size - swing;
                    ReachTo(armUpperL, armLowerL, armHandL,
                        Vector3.Lerp(PalmOf(armHandL, armLowerL), leftHang, hang), -right, Vector3.back - right * 0.4f);
                }
            }

            // Taken before the ArmTarget reach, so HandsOffset follows the table, tie and hang
            // poses but not the reach.
            HandsOffset = armHand != null ? HandsMid() - transform.TransformPoint(restHandsLocal) : Vector3.zero;

            // Done last, so the reach overrides every other arm pose this frame.
            if (armHand != null && ArmWeight > 0.001f && !dead)
                ReachTo(armUpper, armLower, armHand,
                    Vector3.Lerp(PalmPosition, ArmTarget, Mathf.Clamp01(ArmWeight)), right);
        }

        // Turns the hand so its fingers run along fingerDir with the thumb toward thumbSide.
        static void LayHand(Transform hand, Transform index, Transform thumb, Vector3 fingerDir, Vector3 thumbSide, float weight)
        {
            if (hand == null || index == null || thumb == null || weight <= 0.001f) return;
            var along = (index.position - hand.position).normalized;
            var across = Vector3.ProjectOnPlane(thumb.position - index.position, along);
            var wantedAcross = Vector3.ProjectOnPlane(thumbSide, fingerDir);
            // A thumb in line with the fingers, or a thumbSide along fingerDir, gives no side to
            // turn toward, so the hand is left as it is.
            if (across.sqrMagnitude < 1e-8f || wantedAcross.sqrMagnitude < 1e-8f) return;
            // The rotation from the hand's current finger-and-thumb frame to the wanted one. The
            // weight blends it in, starting from no turn.
            var turn = Quaternion.LookRotation(fingerDir, wantedAcross)
                     * Quaternion.Inverse(Quaternion.LookRotation(along, across));
            hand.rotation = Quaternion.Slerp(Quaternion.identity, turn, weight) * hand.rotation;
        }

        float UpdateHabit(float dt)
        {
            // Alternates between no habit for 6–16 s and a random habit for 3–7 s. Random.Range
            // with ints excludes 5, so the pick is 1..4.
            habitTimer -= dt;
            if (habitTimer <= 0f)
            {
                if (habitWanted == Habit.None)
                {
                    habitWanted = (Habit)Random.Range(1, 5);
                    habitTimer = 3f + Random.value * 4f;
                }
                else
                {
                    habitWanted = Habit.None;
                    habitTimer = 6f + Random.value * 10f;
                }
            }
            // A new habit only shows once the old one has been put down.
            if (habitBlend <= 0f) habitShown = habitWanted;
            bool on = habitShown != Habit.None && habitShown == habitWanted;
            habitBlend = Mathf.MoveTowards(habitBlend, on ? 1f : 0f, dt * 1.4f);
            return Mathf.SmoothStep(0f, 1f, habitBlend);
        }

        /// <summary>Asks for a habit (0 none, 1 chin on the left hand, 2 chin on the right,
        /// 3 drumming, 4 clasped hands) for the given time.</summary>
        public void ShowHabit(int habit, float seconds = 6f)
        {
            // When the timer runs out, a requested habit gives way to 6–16 s of none, and a
            // request for 0 gives way to a random habit.
            habitWanted = (Habit)Mathf.Clamp(habit, 0, 4);
            habitTimer = seconds;
        }

        /// <summary>World height of the surface the hands rest on, and how far in front of
        /// the character it is.</summary>
        public void SetRestSurface(float height, float reach)
        {
            tableTopHeight = height;
            tableReach = reach;
        }

        static Vector3 PalmOf(Transform hand, Transform lower)
        {
            return hand.position + (hand.position - lower.position).normalized * 0.07f;
        }

        // Two-bone solve: the elbow bends toward elbowPole (or down and outward), the palm
        // lands on palmTarget as far as the arm reaches.
        void ReachTo(Transform upper, Transform lower, Transform hand, Vector3 palmTarget, Vector3 outward,
                     Vector3? elbowPole = null)
        {
            float upperLen = Vector3.Distance(upper.position, lower.position);
            float lowerLen = Vector3.Distance(lower.position, hand.position);
            var toTarget = palmTarget - upper.position;
            // The target is the palm, 0.07 past the wrist, so that is taken off first. The clamp
            // keeps the triangle solvable and stops the arm locking straight or folding flat.
            float reach = Mathf.Clamp(toTarget.magnitude - 0.07f,
                Mathf.Abs(upperLen - lowerLen) + 0.001f, upperLen + lowerLen - 0.001f);
            var dir = toTarget.normalized;
            var pole = elbowPole ?? Vector3.down + outward * 0.7f - transform.forward * 0.2f;
            var bend = Vector3.ProjectOnPlane(pole.normalized, dir).normalized;
            // Law of cosines for the shoulder angle. An upper arm of 0.28, a forearm of 0.25 and a
            // reach of 0.4 give cos ≈ 0.785, about 38°.
            float cos = Mathf.Clamp((upperLen * upperLen + reach * reach - lowerLen * lowerLen)
                                    / (2f * upperLen * reach), -1f, 1f);
            float sin = Mathf.Sqrt(1f - cos * cos);
            var elbow = upper.position + upperLen * (cos * dir + sin * bend);
            upper.rotation = Quaternion.FromToRotation(lower.position - upper.position, elbow - upper.position) * upper.rotation;
            // The forearm is then aimed at the point reach along dir, where the wrist belongs.
            lower.rotation = Quaternion.FromToRotation(hand.position - lower.position,
                upper.position + dir * reach - lower.position) * lower.rotation;
        }

        // Offsets to the rest pose, smoothed so the head doesn't snap around.
        private Quaternion headOffset = Quaternion.identity;
        bool hasLookTarget;
        Vector3 lookTarget;
        [SerializeField] private float lookSpeed = 5f;
        [SerializeField] private float maxHeadYaw = 65f;

        float hitTimer;
        bool dead;
        float deadBlend;
        const float HitDuration = 0.55f;

        // The right arm, plus a rest and a relaxed rotation per finger.
        Transform armUpper, armLower, armHand;
        Quaternion upperRest, lowerRest, handRest;
        float armLength;
        // The left arm, a mirror image of the right.
        Transform armUpperL, armLowerL, armHandL;
        Quaternion upperRestL, lowerRestL, handRestL;
        int rightFingers;
        readonly List<(Transform t, Quaternion rest, Quaternion relaxed)> fingers = new List<(Transform, Quaternion, Quaternion)>();
        Transform indexR, thumbR, indexL, thumbL;

        // small choreography: a cheap bank of things to do with the hands (a chin-rest,
        // drumming, a self-clasp), held for a moment and then put down again.
        enum Habit { None, ChinLeft, ChinRight, Drum, Clasp }
        Habit habitWanted, habitShown;
        float habitTimer, habitBlend;
        float tableBlend = 1f;

        // Where the hands' midpoint rests, in local space.
        Vector3 restHandsLocal;

        float tieBlend;

        readonly List<float> sliceX = new List<float>(), sliceZ = new List<float>();
        Quaternion bodyFrame, headFrame;
        Mesh bakedMesh;
        static bool warnedUnreadable;
        sbyte[] vertexPart;            // per vertex: 0 neither, 1 body, 2 head

        // Rest rotations of thigh, shin and ankle, right leg then left.
        readonly List<(Transform t, Quaternion rest)> legRest = new List<(Transform, Quaternion)>();
        float footRest;                // soles, as a height above the root pivot
        float lookYaw;
        float nodTimer;
        const float NodDuration = 0.7f;
        const float MinLookDistance = 0.25f;
        [SerializeField] private float handScale = 0.82f;
        [SerializeField] private float tableReach = 0.5f;     // felt to chest
        [SerializeField] private float tableTopHeight = 0.83f; // world height of the felt
    }
}
