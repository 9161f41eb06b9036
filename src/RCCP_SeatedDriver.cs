/*
 * Poses a driver rig procedurally every frame on top of whatever animation ran earlier. OnEnable
 * captures rest and finger poses and subscribes to the two collision events. FixedUpdate samples
 * the vehicle rigidbody at the seat and turns the change in velocity into lean and vibration
 * targets. LateUpdate first restores the captured rest rotations and then stacks these layers in
 * order: shifter, reverse look, chest lean, road vibration, impact sway, and finally two-bone arm
 * IK onto the wheel or gear grips. A collision-enter event stores an impulse direction, and a
 * matching impact event in the same frame turns that direction into sway.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QualeVo
{
    /// <summary>
    /// Poses a seated driver model inside the vehicle.
    ///
    /// Both hands follow grip targets on the active dashboard steering wheel. With a continuous wheel, the hands regrip hand over hand once the wheel turns past their carry limit. FingerPoses capture each finger's closed local rotation on enable and blend toward the open rotation while a hand lets go.
    /// The right hand reaches for the gear knob while the lever tilts to the selected gear. Reverse turns the upper chest, neck, and head over the shoulder.
    /// The Body Lean fields lean the chest with braking, cornering, and yaw acceleration. Set the angle fields to 0 to disable the lean.
    /// Road Vibration shakes the chest, neck, and head once grounded speed passes Vibration Start Speed. Vertical seat acceleration and this vehicle's collision impacts boost the vibration. Set a boost field to 0 to disable that influence.
    /// A collision sways the chest, neck, and head away from the collision impulse. Set the sway angles to 0 to disable it.
    /// HideFpsHead hides the head renderers and swaps the selected face material slots for an invisible material; RestoreFpsHead undoes it.
    /// </summary>
    [DefaultExecutionOrder(110)]
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/RCCP/Seated Driver")]
    public sealed class RCCP_SeatedDriver : MonoBehaviour
    {
        /// <summary>
        /// Every direction used for lean, vibration, sway, clearance and reverse look is read from
        /// this frame. When it is unassigned, this component's transform is used in its place.
        /// OnEnable also searches this frame's parents for the RCCP_CarController that supplies the
        /// motion samples.
        /// </summary>
        [Header("Vehicle")]
        [SerializeField]
        [Tooltip("Seat pivot. Parent the posed driver model under this transform.")]
        private Transform seatMount;

        /// <summary>
        /// Supplies the steering wheel transform, its world axis and angle, its angular velocity,
        /// and whether it turns continuously. Without a dashboard or wheel, the grips are used
        /// exactly as authored.
        /// </summary>
        [SerializeField]
        [Tooltip("Dashboard that rotates the visual steering wheel.")]
        private RCCP_Visual_Dashboard dashboard;

        [SerializeField]
        [Tooltip("Gearbox to read for shift and reverse state.")]
        private RCCP_Gearbox gearbox;

        [SerializeField]
        [Tooltip("Knob pivot that tilts through the gear positions.")]
        private Transform shifterPivot;

        [Header("Wrist Targets")]
        [SerializeField]
        [Tooltip("Left wrist pose under the dashboard wheel. The pose follows the active dashboard wheel when it is replaced.")]
        private Transform leftWheelGrip;

        [SerializeField]
        [Tooltip("Right wrist pose under the dashboard wheel. The pose follows the active dashboard wheel when it is replaced.")]
        private Transform rightWheelGrip;

        [SerializeField]
        [Tooltip("Right wrist pose when holding the gear knob. Place this under the knob pivot.")]
        private Transform shiftGrip;

        /// <summary>
        /// Passed to WheelGripPose.TryGet as the authored wheel. It is the fallback space for a
        /// grip that is not a child of the current dashboard wheel.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        [Tooltip("Wheel that the original grip targets were authored under.")]
        private Transform wheelGripSource;

        [Header("Arm Bones")]
        [SerializeField]
        [Tooltip("Upper arm bone on the driver's left side.")]
        private Transform leftUpperArm;

        [SerializeField]
        [Tooltip("Forearm bone on the driver's left side.")]
        private Transform leftForearm;

        [SerializeField]
        [Tooltip("Hand bone on the driver's left side.")]
        private Transform leftHand;

        [SerializeField]
        [Tooltip("Upper arm bone on the driver's right side.")]
        private Transform rightUpperArm;

        [SerializeField]
        [Tooltip("Forearm bone on the driver's right side.")]
        private Transform rightForearm;

        [SerializeField]
        [Tooltip("Hand bone on the driver's right side.")]
        private Transform rightHand;

        [Header("Reverse Look")]
        [SerializeField]
        [Range(-120f, 120f)]
        [Tooltip("How far the driver turns. Positive values look over the right shoulder.")]
        private float reverseLookAngle = 110f;

        [SerializeField]
        [Tooltip("Upper chest bone that starts the turn.")]
        private Transform upperChest;

        [SerializeField]
        [Tooltip("Neck bone that follows the chest.")]
        private Transform neck;

        [SerializeField]
        [Tooltip("Head bone that faces over the shoulder.")]
        private Transform head;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Seconds to turn into or out of the reverse look.")]
        private float reverseLookTime = 0.32f;

        [Header("Body Lean")]
        [SerializeField]
        [Range(0f, 15f)]
        [Tooltip("Forward chest angle at 1 g of braking, in degrees. Set to 0 to disable the lean.")]
        private float brakeLeanAngle = 12f;

        [SerializeField]
        [Range(0f, 9f)]
        [Tooltip("Outward chest angle at 0.6 g of lateral acceleration, in degrees. Set to 0 to disable the lean.")]
        private float cornerLeanAngle = 7f;

        [SerializeField]
        [Range(0f, 7f)]
        [Tooltip("Maximum chest turn opposite the vehicle's yaw acceleration, in degrees. Set to 0 to disable the turn.")]
        private float yawResponseAngle = 5f;

        [Header("Road Vibration")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("Vehicle speed in km/h where grounded road vibration starts.")]
        private float vibrationStartSpeed = 50f;

        [SerializeField]
        [Min(0f)]
        [Tooltip("Vehicle speed in km/h where road vibration reaches its maximum strength.")]
        private float vibrationFullSpeed = 120f;

        [SerializeField]
        [Range(0f, 2f)]
        [Tooltip("Maximum chest vibration on a smooth road, in degrees. Road and collision boosts can double this angle. Set to 0 to disable chest vibration.")]
        private float bodyVibrationAngle = 1.75f;

        [SerializeField]
        [Range(0f, 3f)]
        [Tooltip("Maximum vibration shared by the neck and head on a smooth road, in degrees. Road and collision boosts can double this angle.")]
        private float headVibrationAngle = 2.5f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Additional vibration from vertical seat acceleration. At 1, a 1.5 g change can double the vibration. Set to 0 to disable.")]
        private float roadVibrationBoost = 1f;

        [SerializeField]
        [Range(0f, 1f)]
        [Tooltip("Additional vibration from this vehicle's collision impacts. At 1, a 5 m/s impulse per unit mass can double the vibration.")]
        private float collisionVibrationBoost = 1f;

        [Header("Collision Sway")]
        [SerializeField]
        [Range(0f, 35f)]
        [Tooltip("Maximum chest sway opposite the collision impulse, in degrees. Set to 0 to disable chest sway.")]
        private float bodyImpactSwayAngle = 26f;

        [SerializeField]
        [Range(0f, 32f)]
        [Tooltip("Maximum additional collision sway shared by the neck and head, in degrees. Set to 0 to disable head sway.")]
        private float headImpactSwayAngle = 24f;

        [Header("FPS Head Visibility")]
        [SerializeField]
        [Tooltip("Renderers that contain only head geometry, such as the helmet and visor. Hidden from the vehicle's FPS camera.")]
        private Renderer[] fpsHeadRenderers = System.Array.Empty<Renderer>();

        [SerializeField]
        [Tooltip("Renderer that shares head geometry with the body. Assign it to hide only the selected head material slots.")]
        private Renderer fpsFaceRenderer;

        [SerializeField]
        [Tooltip("Zero-based material slots owned by the head in the shared renderer. Keep glove and suit slots out of this list.")]
        private int[] fpsFaceMaterialSlots = System.Array.Empty<int>();

        [SerializeField]
        [Tooltip("Invisible material used in place of the selected face material slots during an FPS render.")]
        private Material fpsInvisibleMaterial;

        [Header("Hand Movement")]
        [SerializeField]
        [Range(10f, 85f)]
        [Tooltip("Maximum grip arc with a standard dashboard wheel.")]
        private float gripSweep = 58f;

        [SerializeField]
        [Range(0.02f, 0.09f)]
        [Tooltip("Wrist clearance toward the driver during a regrip, in meters.")]
        private float regripClearance = 0.058f;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Seconds for the right hand to reach the gear knob.")]
        private float reachTime = 0.22f;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Seconds for the hand to move the lever through the gate.")]
        private float gateTime = 0.16f;

        [SerializeField]
        [Min(0.05f)]
        [Tooltip("Seconds for the right hand to return to the wheel.")]
        private float returnTime = 0.28f;

        [SerializeField]
        [Range(0f, 25f)]
        [Tooltip("Gear lever tilt from its neutral pose.")]
        private float gateAngle = 12f;

        [Header("Open Finger Poses")]
        [SerializeField]
        [Tooltip("Finger bones and their local open rotations for the left glove.")]
        private FingerPose[] leftFingers = System.Array.Empty<FingerPose>();

        [SerializeField]
        [Tooltip("Finger bones and their local open rotations for the right glove.")]
        private FingerPose[] rightFingers = System.Array.Empty<FingerPose>();

        /// <summary>
        /// Returns the raw field, which may be null. Internal code substitutes this transform for a
        /// null seat mount, but this accessor does not.
        /// </summary>
        public Transform SeatMount => seatMount;
        public Transform LeftWheelGrip => leftWheelGrip;
        public Transform RightWheelGrip => rightWheelGrip;
        public Transform ShiftGrip => shiftGrip;
        public Transform LeftHand => leftHand;
        public Transform RightHand => rightHand;
        public Transform UpperChest => upperChest;
        public Transform Head => head;

        /// <summary>
        /// Yields all six arm bone fields, left side first, including unassigned ones as null.
        /// </summary>
        public IEnumerable<Transform> ArmBones
        {
            get
            {
                yield return leftUpperArm;
                yield return leftForearm;
                yield return leftHand;
                yield return rightUpperArm;
                yield return rightForearm;
                yield return rightHand;
            }
        }

        /// <summary>
        /// One finger joint blended between its captured closed rotation and an authored open
        /// rotation.
        /// </summary>
        [System.Serializable]
        private struct FingerPose
        {
            [SerializeField]
            [Tooltip("Finger joint on the driver's model.")]
            private Transform bone;

            [SerializeField]
            [Tooltip("Local joint rotation when the glove is open.")]
            private Quaternion openRotation;

            /// <summary>
            /// Not serialized, so it holds a value only after Capture has run, which OnEnable does
            /// for every entry.
            /// </summary>
            private Quaternion closedRotation;

            public void Capture()
            {
                if (bone)
                    closedRotation = bone.localRotation;
            }

            /// <summary>
            /// At 0 the bone returns to its captured closed rotation and at 1 it reaches
            /// openRotation. Slerp clamps values outside 0..1.
            /// </summary>
            public void Apply(float open)
            {
                if (bone)
                    bone.localRotation = Quaternion.Slerp(closedRotation, openRotation, open);
            }
        }

        /// <summary>
        /// Caches a grip's pose relative to the wheel it was authored under. The same hand
        /// placement can then be rebuilt on a replacement wheel after the original grip or wheel is
        /// gone.
        /// </summary>
        private struct WheelGripPose
        {
            private Transform sourceGrip;
            private Transform sourceWheel;
            private Pose localPose;
            private bool hasWheelPose;

            /// <summary>
            /// Returns the grip's live world pose when it sits under the current wheel or there is
            /// no wheel. It returns the cached local pose mapped onto the current wheel when the
            /// grip belongs to another wheel. It also maps onto the current wheel when both the
            /// grip and its source wheel have been destroyed. A grip that is destroyed while its
            /// source wheel is still alive yields false.
            /// </summary>
            public bool TryGet(Transform grip, Transform wheel, Transform authoredWheel, out Pose pose)
            {
                // A different grip object invalidates the cache. ReferenceEquals is used so a
                // destroyed grip still counts as the same object and keeps its cached pose.
                if (!ReferenceEquals(sourceGrip, grip))
                {
                    sourceGrip = grip;
                    hasWheelPose = false;
                }

                if (grip)
                {
                    // The source wheel is chosen in order: the current wheel if it parents the
                    // grip, then the authored wheel, then the previous source if it still parents
                    // the grip, and finally the grip's direct parent.
                    if (wheel && grip.IsChildOf(wheel))
                        sourceWheel = wheel;
                    else if (authoredWheel && grip.IsChildOf(authoredWheel))
                        sourceWheel = authoredWheel;
                    else if (!sourceWheel || !grip.IsChildOf(sourceWheel))
                        sourceWheel = grip.parent;

                    // The general branch expresses the grip in the source wheel's space through
                    // any intermediate parents. When the source is the direct parent, the local
                    // values are already in that space.
                    if (sourceWheel && sourceWheel != grip.parent)
                        localPose = new Pose(sourceWheel.InverseTransformPoint(grip.position), Quaternion.Inverse(sourceWheel.rotation) * grip.rotation);
                    else
                        localPose = new Pose(grip.localPosition, grip.localRotation);
                    // Uses Unity's object-to-bool conversion, so this is false when the source
                    // wheel is missing or destroyed.
                    hasWheelPose = sourceWheel;

                    // The grip already moves with the current wheel, so its world pose needs no
                    // remapping.
                    if (!wheel || wheel == sourceWheel)
                    {
                        pose = new Pose(grip.position, grip.rotation);
                        return true;
                    }
                }

                // The cached pose is only reused after it was recorded against a wheel that has
                // since been destroyed. This keeps a stale pose from one live wheel off another.
                if (wheel && (grip || (hasWheelPose && !sourceWheel)))
                {
                    pose = new Pose(wheel.TransformPoint(localPose.position), wheel.rotation * localPose.rotation);
                    return true;
                }

                pose = default;
                return false;
            }
        }

        /// <summary>
        /// In the regrip logic, activeHand is the hand currently letting go and travelling, and
        /// lastHand is the hand that most recently released. Transfers alternate between the two
        /// hands.
        /// </summary>
        private enum Hand
        {
            None = 0,
            Left = 1,
            Right = 2,
        }

        private enum ShiftPhase
        {
            Idle = 0,
            Reach = 1,
            Gate = 2,
            Return = 3,
        }

        /// <summary>
        /// Index-aligned with restRotations. LateUpdate writes these rotations back first, so
        /// procedural turns never accumulate across frames.
        /// </summary>
        private Transform[] posedBones;
        private Quaternion[] restRotations;

        /// <summary>
        /// Mutable structs kept as fields, so TryGet updates the cache in place. Calling it on a
        /// copy would discard the recorded source wheel and local pose.
        /// </summary>
        private WheelGripPose leftGripPose;
        private WheelGripPose rightGripPose;

        /// <summary>
        /// These lists remember exactly what HideFpsHead changed, so RestoreFpsHead reverts only
        /// that.
        /// </summary>
        private readonly List<Renderer> fpsHiddenRenderers = new List<Renderer>(2);
        private readonly List<Material> fpsOriginalMaterials = new List<Material>();
        private readonly List<Material> fpsHiddenMaterials = new List<Material>();
        private Renderer fpsSwappedRenderer;

        /// <summary>
        /// The lever's local rotation captured on enable. Every gate pose and the mid-shift neutral
        /// pass are built relative to it.
        /// </summary>
        private Quaternion leverRest;
        private Quaternion gateStart;
        private ShiftPhase phase;
        private bool hasGear;
        private int leverGear;
        /// <summary>
        /// 0 means the right hand is on the wheel and 1 means it is on the knob. It also suppresses
        /// regrips and pulls the left hand's release back to 0.
        /// </summary>
        private float shiftWeight;
        private float gateProgress;
        private float reverseWeight;
        /// <summary>
        /// Left null when none of the chest, neck or head bones is assigned. Motion sampling and
        /// collision handling then do nothing.
        /// </summary>
        private RCCP_CarController motionCar;
        private Rigidbody motionBody;
        /// <summary>
        /// False until one FixedUpdate sample exists, and reset whenever sampling stops.
        /// Accelerations are only derived from two consecutive samples.
        /// </summary>
        private bool hasMotionSample;
        private Vector3 previousBodyPosition;
        private Vector3 previousSeatVelocity;
        private Quaternion previousBodyRotation;
        private Vector3 previousAngularVelocity;
        private float brakeLeanTarget;
        private float brakeLean;
        private float brakeLeanVelocity;
        private float cornerLeanTarget;
        private float cornerLean;
        private float cornerLeanVelocity;
        private float yawResponseTarget;
        private float yawResponse;
        private float yawResponseVelocity;
        private float vibrationWeight;
        private float vibrationVelocity;
        /// <summary>
        /// Input to the Perlin noise that drives the vibration axis. It advances 2 to 3 units per
        /// second depending on vibrationWeight.
        /// </summary>
        private float vibrationPhase;
        private float roadVibrationTarget;
        private float verticalAccelerationG;
        private float roadVibration;
        private float roadVibrationVelocity;
        private float impactVibration;
        /// <summary>
        /// Set by OnVehicleCollisionEnter and consumed by OnVehicleImpact only when both fire in
        /// the same frame. Otherwise it is cleared without effect.
        /// </summary>
        private Vector3 pendingCollisionImpulse;
        private int pendingCollisionFrame;
        /// <summary>
        /// x tilts around the seat's right axis and y around its forward axis. The target decays
        /// exponentially while impactSway chases it.
        /// </summary>
        private Vector2 impactSwayTarget;
        private Vector2 impactSway;
        private Vector2 impactSwayVelocity;
        /// <summary>
        /// Seconds the wheel has turned slower than the threshold, capped at 0.16. Reaching the cap
        /// lands a moving hand and lets the hands recentre.
        /// </summary>
        private float stillTime;
        /// <summary>
        /// The wheel the regrip state belongs to. A different wheel resets both arcs and the
        /// transfer state.
        /// </summary>
        private Transform regripWheel;
        private float previousSweep;
        /// <summary>
        /// Each hand's angle on the wheel in degrees, measured from its authored grip position and
        /// independent of the wheel's current angle.
        /// </summary>
        private float leftArc;
        private float rightArc;
        private Hand activeHand;
        private Hand lastHand;
        /// <summary>
        /// Sign of the wheel travel that started the current transfer. Travel of the opposite sign
        /// lands the hand early.
        /// </summary>
        private float transferDirection;
        private float transferStart;
        private float transferProgress;
        private float transferOpen;
        /// <summary>
        /// Wheel degrees turned since the last hand landed. A new transfer needs at least 8, and a
        /// reset sets it to 8 so the first transfer can start at once.
        /// </summary>
        private float carrySinceLanding;
        private bool landing;

        private const float StandardGravity = 9.81f;
        private const float CornerLeanReferenceG = 0.6f;
        private const float BodyLeanSmoothTime = 0.15f;
        private const float YawResponseReference = 3f;
        private const float YawResponseSmoothTime = 0.09f;
        private const float VibrationSmoothTime = 0.15f;
        private const float RoadVibrationThresholdG = 0.05f;
        private const float RoadVibrationFullG = 1.5f;
        private const float RoadVibrationAttackTime = 0.04f;
        private const float RoadVibrationReleaseTime = 0.2f;
        private const float ImpactVibrationReferenceVelocity = 5f;
        private const float ImpactVibrationDuration = 0.45f;
        private const float ImpactSwaySmoothTime = 0.1f;
        private const float ImpactSwayDecayTime = 0.15f;
        /// <summary>
        /// Wheel degrees that complete a transfer. The hand also travels back 120 degrees eased, so
        /// a finished transfer moves it 76 degrees against the turn.
        /// </summary>
        private const float TransferArc = 44f;
        /// <summary>
        /// Minimum finger openness a transfer must reach before it counts as a release, and that a
        /// landing forces if it was never reached.
        /// </summary>
        private const float MinimumRelease = 0.4f;
        /// <summary>
        /// How far either side of its centre a hand can be carried by the wheel. The left hand's
        /// window is -64 to 12 degrees and the right's is -12 to 64.
        /// </summary>
        private const float CarryLimit = 38f;
        private const float LeftCenter = -26f;
        private const float RightCenter = 26f;
        /// <summary>
        /// Negative codes keep the selector states apart from the manual gear numbers that ReadGear
        /// otherwise returns.
        /// </summary>
        private const int Reverse = -1;
        private const int Neutral = -2;
        private const int Park = -3;
        private const int Drive = -4;

        private void Awake()
        {
            // Runs TryGet once for each grip while the authored hierarchy is intact, so each cache
            // records its source wheel before the dashboard wheel can be replaced.
            Transform wheel = dashboard ? dashboard.steeringWheel : null;
            leftGripPose.TryGet(leftWheelGrip, wheel, wheelGripSource, out _);
            rightGripPose.TryGet(rightWheelGrip, wheel, wheelGripSource, out _);
        }

        private void OnEnable()
        {
            // The order here must match restRotations. The torso bones come first, but all nine
            // are restored the same way.
            posedBones = new[] { upperChest, neck, head, leftUpperArm, leftForearm, leftHand, rightUpperArm, rightForearm, rightHand };
            restRotations = new Quaternion[posedBones.Length];
            for (int i = 0; i < posedBones.Length; i++)
            {
                if (posedBones[i])
                    restRotations[i] = posedBones[i].localRotation;
            }

            // Whatever pose the fingers hold at this moment becomes their closed pose.
            for (int i = 0; i < leftFingers.Length; i++)
                leftFingers[i].Capture();
            for (int i = 0; i < rightFingers.Length; i++)
                rightFingers[i].Capture();

            leverRest = shifterPivot ? shifterPivot.localRotation : Quaternion.identity;
            phase = ShiftPhase.Idle;
            hasGear = false;
            shiftWeight = gateProgress = reverseWeight = stillTime = 0f;
            regripWheel = null;

            // Motion sampling is only set up when a torso bone exists to lean or vibrate.
            Transform mount = seatMount ? seatMount : transform;
            motionCar = upperChest || neck || head ? mount.GetComponentInParent<RCCP_CarController>() : null;
            motionBody = motionCar ? motionCar.Rigid : null;
            hasMotionSample = false;
            brakeLeanTarget = brakeLean = brakeLeanVelocity = 0f;
            cornerLeanTarget = cornerLean = cornerLeanVelocity = 0f;
            yawResponseTarget = yawResponse = yawResponseVelocity = 0f;
            vibrationWeight = vibrationVelocity = 0f;
            // Seeds the noise from the seat's world position, so drivers placed in different spots
            // do not vibrate in step.
            vibrationPhase = mount.position.x * 0.17f + mount.position.z * 0.31f;
            roadVibrationTarget = verticalAccelerationG = roadVibration = roadVibrationVelocity = impactVibration = 0f;
            pendingCollisionImpulse = Vector3.zero;
            pendingCollisionFrame = -1;
            impactSwayTarget = impactSway = impactSwayVelocity = Vector2.zero;
            // Static events, so the matching removal in OnDisable is required to stop callbacks to
            // a disabled driver.
            RCCP_Events.OnRCCPCollisionEnter += OnVehicleCollisionEnter;
            RCCP_Events.OnRCCPImpact += OnVehicleImpact;
        }

        private void OnDisable()
        {
            RCCP_Events.OnRCCPCollisionEnter -= OnVehicleCollisionEnter;
            RCCP_Events.OnRCCPImpact -= OnVehicleImpact;
            // Clears collision and vibration state so a re-enable starts still. The pose, fingers
            // and lever are then returned to what OnEnable captured.
            roadVibrationTarget = verticalAccelerationG = roadVibration = roadVibrationVelocity = impactVibration = 0f;
            pendingCollisionImpulse = Vector3.zero;
            pendingCollisionFrame = -1;
            impactSwayTarget = impactSway = impactSwayVelocity = Vector2.zero;
            RestoreFpsHead();
            RestorePose();
            ApplyFingers(leftFingers, 0f);
            ApplyFingers(rightFingers, 0f);
            if (shifterPivot)
                shifterPivot.localRotation = leverRest;
        }

        /// <summary>
        /// Pair each call with RestoreFpsHead. Renderers are recorded only when this call actually
        /// forces them off, and the face materials are swapped only when at least one listed slot
        /// changes.
        /// </summary>
        internal void HideFpsHead()
        {
            foreach (Renderer renderer in fpsHeadRenderers)
            {
                if (renderer && !renderer.forceRenderingOff)
                {
                    fpsHiddenRenderers.Add(renderer);
                    renderer.forceRenderingOff = true;
                }
            }

            if (!fpsFaceRenderer || !fpsInvisibleMaterial || fpsFaceMaterialSlots.Length == 0)
                return;

            // GetSharedMaterials refills the list with the current materials, which are kept for
            // the restore. The working copy then receives the invisible material in the chosen
            // slots.
            fpsFaceRenderer.GetSharedMaterials(fpsOriginalMaterials);
            fpsHiddenMaterials.Clear();
            fpsHiddenMaterials.AddRange(fpsOriginalMaterials);
            bool changed = false;
            foreach (int slot in fpsFaceMaterialSlots)
            {
                if (slot < 0 || slot >= fpsHiddenMaterials.Count || fpsHiddenMaterials[slot] == fpsInvisibleMaterial)
                    continue;

                fpsHiddenMaterials[slot] = fpsInvisibleMaterial;
                changed = true;
            }

            // With no slot changed, fpsSwappedRenderer stays null, so RestoreFpsHead does not
            // write materials back.
            if (!changed)
                return;

            fpsSwappedRenderer = fpsFaceRenderer;
            fpsSwappedRenderer.SetSharedMaterials(fpsHiddenMaterials);
        }

        /// <summary>
        /// Writes the saved materials back only when a swap was recorded, then un-hides the
        /// recorded renderers. With nothing recorded it changes nothing, which lets OnDisable call
        /// it every time.
        /// </summary>
        internal void RestoreFpsHead()
        {
            if (fpsSwappedRenderer)
                fpsSwappedRenderer.SetSharedMaterials(fpsOriginalMaterials);
            fpsSwappedRenderer = null;
            fpsOriginalMaterials.Clear();
            fpsHiddenMaterials.Clear();

            foreach (Renderer renderer in fpsHiddenRenderers)
            {
                if (renderer)
                    renderer.forceRenderingOff = false;
            }

            fpsHiddenRenderers.Clear();
        }

        private void RestorePose()
        {
            // Null before the first OnEnable, when no rest rotations exist yet.
            if (posedBones == null)
                return;

            for (int i = 0; i < posedBones.Length; i++)
            {
                if (posedBones[i])
                    posedBones[i].localRotation = restRotations[i];
            }
        }

        private void FixedUpdate()
        {
            // Targets are zeroed every step, so any step that skips sampling lets the leans and
            // road vibration relax toward 0.
            brakeLeanTarget = cornerLeanTarget = yawResponseTarget = 0f;
            roadVibrationTarget = verticalAccelerationG = 0f;
            // A kinematic body's velocities do not reflect its motion, so sampling stops and the
            // next valid step starts a fresh sample pair.
            if (!motionCar || !motionBody || motionBody.isKinematic)
            {
                hasMotionSample = false;
                SmoothRoadVibration();
                return;
            }

            Transform mount = seatMount ? seatMount : transform;
            Vector3 bodyPosition = motionBody.position;
            // The velocity at the seat point includes the body's rotation, so cornering and
            // pitching contribute to the seat's acceleration.
            Vector3 seatVelocity = motionBody.GetPointVelocity(mount.position);
            Quaternion bodyRotation = motionBody.rotation;
            Vector3 angularVelocity = motionBody.angularVelocity;
            float dt = Time.fixedDeltaTime;
            if (hasMotionSample)
            {
                Vector3 bodyDisplacement = bodyPosition - previousBodyPosition;
                Vector3 expectedDisplacement = previousSeatVelocity * dt;
                // Compares the body's real movement with what the previous velocity predicts. A
                // gap beyond 2 m (squared 4) is treated as a teleport and its acceleration is
                // ignored.
                Vector3 residual = bodyDisplacement - expectedDisplacement;

                if (residual.sqrMagnitude <= 4f)
                {
                    // Change in seat velocity per step, in g. For example, 0.2 m/s over a 0.02 s
                    // step is 10 m/s², about 1.02 g.
                    Vector3 acceleration = (seatVelocity - previousSeatVelocity) / (StandardGravity * dt);
                    verticalAccelerationG = Mathf.Abs(Vector3.Dot(acceleration, mount.up));

                    if (motionCar.IsGrounded)
                        roadVibrationTarget = Mathf.InverseLerp(RoadVibrationThresholdG, RoadVibrationFullG, verticalAccelerationG);

                    float lateralG = Vector3.Dot(acceleration, mount.right);
                    cornerLeanTarget = cornerLeanAngle * Mathf.Clamp(lateralG / CornerLeanReferenceG, -1f, 1f);

                    if (motionCar.brakeInput_P > 0.05f && Vector3.Dot(previousSeatVelocity, mount.forward) > 0.5f)
                        brakeLeanTarget = brakeLeanAngle * Mathf.Clamp01(-Vector3.Dot(acceleration, mount.forward));

                    // A rotation of more than 60 degrees in one step is treated as a reset, so no
                    // yaw spike is produced.
                    if (yawResponseAngle > 0f && Quaternion.Angle(previousBodyRotation, bodyRotation) <= 60f)
                    {
                        // Unity reports angular velocity in radians per second, so this is yaw
                        // acceleration in rad/s² around the seat's up axis. It is negated below so
                        // the chest turns against it.
                        float yawAcceleration = Vector3.Dot(angularVelocity - previousAngularVelocity, mount.up) / dt;
                        yawResponseTarget = -yawResponseAngle * Mathf.Clamp(yawAcceleration / YawResponseReference, -1f, 1f);
                    }
                }
            }

            // The sample is stored even when it was rejected, so the next comparison uses
            // consecutive steps.
            previousBodyPosition = bodyPosition;
            previousSeatVelocity = seatVelocity;
            previousBodyRotation = bodyRotation;
            previousAngularVelocity = angularVelocity;
            hasMotionSample = true;
            SmoothRoadVibration();
        }

        private void SmoothRoadVibration()
        {
            // Rises with a 0.04 s smooth time and falls with 0.2 s, so bumps register quickly and
            // fade slowly. The fixed delta is passed because this runs from FixedUpdate.
            float time = roadVibrationTarget > roadVibration ? RoadVibrationAttackTime : RoadVibrationReleaseTime;
            roadVibration = Mathf.SmoothDamp(roadVibration, roadVibrationTarget, ref roadVibrationVelocity, time, Mathf.Infinity, Time.fixedDeltaTime);
        }

        private void LateUpdate()
        {
            // Every layer below is added to these rest rotations, so the order is fixed. The
            // shifter updates shiftWeight before the grips read it, and the arms are solved last
            // against the final torso pose.
            RestorePose();

            UpdateShifter(Time.deltaTime);
            reverseWeight = Mathf.MoveTowards(reverseWeight, gearbox && gearbox.IsInReverseGear ? 1f : 0f, Time.deltaTime / reverseLookTime);
            Transform mount = seatMount ? seatMount : transform;
            // SmoothStep eases the turn in and out. With 110 degrees the chest turns 13.2, the
            // neck a further 30.8 and the head a further 66.
            float reverseAngle = reverseLookAngle * Mathf.SmoothStep(0f, 1f, reverseWeight);
            Turn(upperChest, mount.up, reverseAngle * 0.12f);
            Turn(neck, mount.up, reverseAngle * 0.28f);
            Turn(head, mount.up, reverseAngle * 0.6f);

            float dt = Time.deltaTime;
            // SmoothDamp reads Time.deltaTime internally, so this guard keeps a paused frame from
            // dividing by zero.
            if (dt > 0f)
            {
                brakeLean = Mathf.SmoothDamp(brakeLean, brakeLeanTarget, ref brakeLeanVelocity, BodyLeanSmoothTime);
                cornerLean = Mathf.SmoothDamp(cornerLean, cornerLeanTarget, ref cornerLeanVelocity, BodyLeanSmoothTime);
                yawResponse = Mathf.SmoothDamp(yawResponse, yawResponseTarget, ref yawResponseVelocity, YawResponseSmoothTime);
            }
            // Builds one axis whose length is the angle in degrees: brake lean around right, yaw
            // response around up, corner lean around forward. For example, 12 degrees of brake
            // lean alone gives a 12 degree turn around the seat's right axis.
            Vector3 chestLean = mount.right * brakeLean + mount.up * yawResponse + mount.forward * cornerLean;
            if (chestLean.sqrMagnitude > 0.000001f)
                Turn(upperChest, chestLean, chestLean.magnitude);

            ApplyRoadVibration(mount, dt);
            ApplyImpactSway(mount, dt);

            bool useContinuousWheel = dashboard && dashboard.isActiveAndEnabled && dashboard.steeringWheel && dashboard.ContinuousSteeringWheel;
            Transform wheel;
            Vector3 axis;
            float sweep;
            if (useContinuousWheel)
            {
                wheel = dashboard.steeringWheel;
                axis = dashboard.SteeringWheelWorldAxis;
                sweep = dashboard.SteeringWheelAngle;
                // Flips the wheel axis to point away from the seat's forward, and flips the sweep
                // to match. This gives the same sign convention as GetWheelSweep's negation.
                if (Vector3.Dot(axis, mount.forward) > 0f)
                {
                    axis = -axis;
                    sweep = -sweep;
                }

                UpdateRegrip(wheel, sweep, Time.deltaTime);
            }
            else
            {
                regripWheel = null;
                sweep = GetWheelSweep(out wheel, out axis);
            }

            // The left hand's transfer release fades as a shift begins and reaches 0 once
            // shiftWeight passes 0.25. The right hand instead receives shiftWeight as its
            // hand-off.
            float leftHandOff = activeHand == Hand.Left ? transferOpen : 0f;
            leftHandOff *= 1f - Mathf.SmoothStep(0f, 1f, shiftWeight / 0.25f);
            float leftOpen = 0f;
            float rightOpen = 0f;
            // Each arm is solved only when its grip pose resolves. The returned openness then
            // drives that glove's fingers.
            if (leftGripPose.TryGet(leftWheelGrip, wheel, wheelGripSource, out Pose left))
                leftOpen = FollowGrip(leftUpperArm, leftForearm, leftHand, left, wheel, axis, sweep, 0f, useContinuousWheel, leftArc, leftHandOff);
            if (rightGripPose.TryGet(rightWheelGrip, wheel, wheelGripSource, out Pose right))
                rightOpen = FollowGrip(rightUpperArm, rightForearm, rightHand, right, wheel, axis, sweep, shiftWeight, useContinuousWheel, rightArc, activeHand == Hand.Right ? transferOpen : 0f);

            ApplyFingers(leftFingers, leftOpen);
            ApplyFingers(rightFingers, rightOpen);
        }

        private void ApplyRoadVibration(Transform frame, float dt)
        {
            float target = 0f;
            if (motionCar && motionBody && !motionBody.isKinematic && motionCar.IsGrounded)
            {
                // A SmoothStep of the speed ramp. A car that is airborne, kinematic or missing
                // gives a target of 0.
                target = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(vibrationStartSpeed, Mathf.Max(vibrationStartSpeed + 1f, vibrationFullSpeed), motionCar.absoluteSpeed));
            }

            if (dt > 0f)
            {
                vibrationWeight = Mathf.SmoothDamp(vibrationWeight, target, ref vibrationVelocity, VibrationSmoothTime, Mathf.Infinity, dt);
                vibrationPhase += dt * Mathf.Lerp(2f, 3f, vibrationWeight);
                // Impact vibration falls linearly, so a full-strength hit of 1 fades to 0 in 0.45
                // s.
                impactVibration = Mathf.MoveTowards(impactVibration, 0f, dt / ImpactVibrationDuration);
            }

            // Base weight plus the larger of the speed-scaled road boost and the collision boost,
            // for at most 2. For example, weight 1, road 0.5 and impact 0.8 give 1 + max(0.5, 0.8)
            // = 1.8.
            float strength = vibrationWeight
                + Mathf.Max(
                    vibrationWeight * Mathf.Clamp01(roadVibrationBoost * roadVibration),
                    Mathf.Clamp01(collisionVibrationBoost * impactVibration));
            if (strength < 0.0001f)
                return;

            Vector3 bodyAxis = VibrationAxis(frame, vibrationPhase);
            Turn(upperChest, bodyAxis, bodyVibrationAngle * strength * bodyAxis.magnitude);

            // The head samples the noise at 1.7 times the phase with an offset, so its shake does
            // not mirror the chest's.
            Vector3 headAxis = VibrationAxis(frame, vibrationPhase * 1.7f - 0.12f);
            float headAngle = headVibrationAngle * strength * headAxis.magnitude;
            Turn(neck, headAxis, headAngle * (head ? 0.35f : 1f));
            Turn(head, headAxis, headAngle * (neck ? 0.65f : 1f));
        }

        /// <summary>
        /// The sway chases a target that decays with a 0.15 s time constant, leaving about 37%
        /// after 0.15 s. The sway itself is clamped to length 1.
        /// </summary>
        private void ApplyImpactSway(Transform frame, float dt)
        {
            if (dt > 0f)
            {
                impactSway = Vector2.SmoothDamp(impactSway, impactSwayTarget, ref impactSwayVelocity, ImpactSwaySmoothTime, Mathf.Infinity, dt);
                impactSway = Vector2.ClampMagnitude(impactSway, 1f);
                impactSwayTarget *= Mathf.Exp(-dt / ImpactSwayDecayTime);
            }

            // Uses the same axis for the chest, neck and head, so the whole upper body tips
            // together away from the hit.
            Vector3 bodyAxis = frame.right * impactSway.x + frame.forward * impactSway.y;
            float magnitude = bodyAxis.magnitude;
            if (magnitude < 0.0001f)
                return;

            Turn(upperChest, bodyAxis, bodyImpactSwayAngle * magnitude);
            float headAngle = headImpactSwayAngle * magnitude;
            Turn(neck, bodyAxis, headAngle * (head ? 0.35f : 1f));
            Turn(head, bodyAxis, headAngle * (neck ? 0.65f : 1f));
        }

        private void OnVehicleCollisionEnter(RCCP_CarController car, Collision collision)
        {
            // Ignores collisions of other vehicles. Any previously pending impulse is cleared, so
            // only this frame's collision can pair with an impact.
            if (!car || car != motionCar)
                return;

            pendingCollisionImpulse = Vector3.zero;
            pendingCollisionFrame = -1;
            if (collision == null)
                return;

            Vector3 collisionImpulse = collision.impulse;
            float impulse = 0f;
            // Finds the contact normal on which the impulse projects most strongly in absolute
            // value. Its sign orients the stored impulse.
            for (int i = 0; i < collision.contactCount; i++)
            {
                float projection = Vector3.Dot(collisionImpulse, collision.GetContact(i).normal);
                if (Mathf.Abs(projection) > Mathf.Abs(impulse))
                    impulse = projection;
            }

            if (Mathf.Abs(impulse) > 0.0001f)
            {
                // Flips the impulse so it projects positively on that dominant normal. The frame
                // stamp lets OnVehicleImpact accept it only within the same frame.
                pendingCollisionImpulse = impulse < 0f ? -collisionImpulse : collisionImpulse;
                pendingCollisionFrame = Time.frameCount;
            }
        }

        private void OnVehicleImpact(RCCP_CarController car, float impulse)
        {
            if (!car || car != motionCar || !motionBody || motionBody.isKinematic || float.IsNaN(impulse) || float.IsInfinity(impulse))
                return;

            // Impulse per unit mass as a fraction of 5 m/s, using at least 1 kg. Taking the max
            // keeps a weaker later hit from cutting short a stronger one.
            float normalizedImpulse = Mathf.Clamp01(impulse / Mathf.Max(1f, motionBody.mass) / ImpactVibrationReferenceVelocity);
            impactVibration = Mathf.Max(impactVibration, normalizedImpulse);

            // Sway is only set when this impact matches the pending collision's magnitude in the
            // same frame. Otherwise the hit adds vibration only.
            if (pendingCollisionFrame == Time.frameCount && Mathf.Approximately(pendingCollisionImpulse.magnitude, impulse))
            {
                Transform mount = seatMount ? seatMount : transform;
                // The direction opposite the impulse, in seat space.
                Vector3 localImpulseDirection = -mount.InverseTransformDirection(pendingCollisionImpulse).normalized;
                // Forward and sideways components become tilts around the seat's right and forward
                // axes. They are scaled by the normalized impulse, so a 0.5 hit aims at half the
                // maximum sway.
                impactSwayTarget = new Vector2(localImpulseDirection.z, -localImpulseDirection.x) * normalizedImpulse;
            }

            pendingCollisionImpulse = Vector3.zero;
            pendingCollisionFrame = -1;
        }

        private static Vector3 VibrationAxis(Transform frame, float phase)
        {
            // Two noise rows at fixed, different offsets give side and forward components in -1..1
            // that vary independently. The clamped length also scales the shake angle.
            float side = Mathf.PerlinNoise(phase, 11.7f) * 2f - 1f;
            float forward = Mathf.PerlinNoise(phase, 37.1f) * 2f - 1f;
            return Vector3.ClampMagnitude(frame.right * side + frame.forward * forward, 1f);
        }

        /// <summary>
        /// Poses both arms onto their wheel grip targets.
        /// </summary>
        public void ApplyWheelGrips()
        {
            // Solves both arms straight onto the grip poses with no sweep, hand-off or finger
            // change. It does not restore the rest pose first.
            Transform wheel = dashboard ? dashboard.steeringWheel : null;
            if (leftGripPose.TryGet(leftWheelGrip, wheel, wheelGripSource, out Pose left))
                FollowGrip(leftUpperArm, leftForearm, leftHand, left, wheel, Vector3.up, 0f, 0f);
            if (rightGripPose.TryGet(rightWheelGrip, wheel, wheelGripSource, out Pose right))
                FollowGrip(rightUpperArm, rightForearm, rightHand, right, wheel, Vector3.up, 0f, 0f);
        }

        private float GetWheelSweep(out Transform wheel, out Vector3 axis)
        {
            // With no wheel it returns 0 sweep and the up axis. Otherwise both the axis and the
            // wrapped angle are negated to match the continuous path's convention.
            wheel = dashboard ? dashboard.steeringWheel : null;
            axis = Vector3.up;
            if (!wheel)
                return 0f;

            axis = -dashboard.SteeringWheelWorldAxis;
            return -dashboard.GetSteeringWheelWrappedAngle();
        }

        /// <summary>
        /// Moves the grip target around the wheel, optionally blends it toward the shift grip,
        /// solves the arm, and returns finger openness. With regrip set, gripArc gives the hand's
        /// angle on the wheel and release gives its openness. Otherwise the sweep is clamped to
        /// gripSweep.
        /// </summary>
        private float FollowGrip(Transform upper, Transform fore, Transform hand, Pose grip,
                                  Transform wheel, Vector3 axis, float sweep, float handOff, bool regrip = false, float gripArc = 0f, float release = 0f)
        {
            // Without all three bones nothing is posed and the fingers stay closed.
            if (!upper || !fore || !hand)
                return 0f;

            Vector3 goal = grip.position;
            Quaternion rotation = grip.rotation;

            float fingerOpen = 0f;
            if (wheel && (regrip || Mathf.Abs(sweep) > 0.01f))
            {
                // The arm's current total length minus 3 mm, taken from the live bone positions.
                float reachable = Vector3.Distance(upper.position, fore.position)
                    + Vector3.Distance(fore.position, hand.position) - 0.003f;
                // For example, a 90 degree sweep with the default 58 gives an angle of 58. The
                // target is then rotated back 32 degrees from where the wheel carried the grip.
                float angle = regrip ? gripArc : Mathf.Clamp(sweep, -gripSweep, gripSweep);
                fingerOpen = regrip ? release : 0f;
                Vector3 rimOffset = goal - wheel.position;
                // The grip pose already includes the wheel's sweep, so rotating by candidate minus
                // sweep places the hand at that absolute wheel angle.
                bool WithinReach(float candidate)
                    => (wheel.position + Quaternion.AngleAxis(candidate - sweep, axis) * rimOffset - upper.position).sqrMagnitude <= reachable * reachable;

                // Only searched when the unturned grip is reachable. Eight halvings leave an error
                // of at most angle/256, about 0.23 degrees at 58.
                if (!WithinReach(angle) && WithinReach(0f))
                {
                    // Bisect toward the farthest grip angle the arm can still reach.
                    float inside = 0f;
                    float outside = angle;
                    for (int i = 0; i < 8; i++)
                    {
                        float mid = (inside + outside) * 0.5f;
                        if (WithinReach(mid))
                            inside = mid;
                        else
                            outside = mid;
                    }

                    angle = inside;
                }

                Quaternion turn = Quaternion.AngleAxis(angle - sweep, axis);
                goal = wheel.position + turn * rimOffset;
                rotation = turn * rotation;
                if (fingerOpen > 0f)
                {
                    Transform mount = seatMount ? seatMount : transform;
                    // Chooses whichever direction of the wheel axis points against the seat's
                    // forward, so a releasing wrist lifts off the rim toward the driver.
                    Vector3 clearance = Vector3.Dot(axis, mount.forward) < 0f ? axis : -axis;
                    goal += clearance * (regripClearance * fingerOpen);
                }
            }

            if (shiftGrip && handOff > 0f)
            {
                Transform mount = seatMount ? seatMount : transform;
                float eased = Mathf.SmoothStep(0f, 1f, handOff);
                Vector3 toward = -mount.forward + 0.35f * mount.up;
                // 4e(1−e) peaks at 1 halfway through, bowing the path about 6 cm back and up so
                // the hand clears the wheel. It is 0 at both ends.
                Vector3 arc = 0.06f * toward * (4f * eased * (1f - eased));
                goal = Vector3.Lerp(goal, shiftGrip.position, eased) + arc;
                rotation = Quaternion.Slerp(rotation, shiftGrip.rotation, eased);
                // Fingers peak at 0.7 open halfway to the knob and close again on arrival, while
                // any regrip release fades out.
                fingerOpen = Mathf.Max(fingerOpen * (1f - eased), Mathf.Sin(Mathf.PI * eased) * 0.7f);
            }

            SolveArm(upper, fore, hand, goal, rotation);
            return fingerOpen;
        }

        /// <summary>
        /// Tracks each hand's arc as the wheel turns and starts a transfer when a hand reaches its
        /// carry limit. The transfer swings that hand back against the turn with its fingers open.
        /// A transfer lands on reversal, stillness or a shift, and the hand closes.
        /// </summary>
        private void UpdateRegrip(Transform wheel, float sweep, float dt)
        {
            if (regripWheel != wheel)
            {
                // Switching wheels resets both arcs to the authored grips and clears any transfer.
                regripWheel = wheel;
                previousSweep = sweep;
                leftArc = rightArc = transferOpen = stillTime = 0f;
                carrySinceLanding = 8f;
                activeHand = lastHand = Hand.None;
            }

            float sweepDelta = sweep - previousSweep;
            previousSweep = sweep;
            // Turning means the wheel's angular velocity exceeds 5. Anything slower accumulates
            // still time up to 0.16 s.
            bool turning = Mathf.Abs(dashboard.SteeringWheelAngularVelocity) > 5f;
            stillTime = turning ? 0f : Mathf.Min(0.16f, stillTime + dt);

            // Each hand is carried with the wheel unless it is the one in transfer. A landing hand
            // is carried again.
            if (activeHand != Hand.Left || landing)
                leftArc = CarryGrip(leftArc, sweepDelta, LeftCenter);
            if (activeHand != Hand.Right || landing)
                rightArc = CarryGrip(rightArc, sweepDelta, RightCenter);

            if (activeHand == Hand.None)
            {
                // After 0.16 s still with the wheel centred, both hands drift back to their
                // authored grips at 120 degrees per second.
                if (stillTime >= 0.16f && Mathf.Abs(sweep) < 0.1f)
                {
                    leftArc = Mathf.MoveTowards(leftArc, 0f, 120f * dt);
                    rightArc = Mathf.MoveTowards(rightArc, 0f, 120f * dt);
                }

                if (!turning || shiftWeight > 0f || Mathf.Abs(sweepDelta) < 0.001f)
                    return;

                carrySinceLanding += Mathf.Abs(sweepDelta);
                if (carrySinceLanding < 8f)
                    return;

                float direction = Mathf.Sign(sweepDelta);
                // A hand may take over only if it did not just release and has been carried its
                // full limit in the turn direction. For example, the left hand at 12 on a positive
                // turn gives (12 + 26) × 1 = 38.
                bool leftTakes = lastHand != Hand.Left && (leftArc - LeftCenter) * direction >= CarryLimit;
                bool rightTakes = lastHand != Hand.Right && (rightArc - RightCenter) * direction >= CarryLimit;
                if (!leftTakes && !rightTakes)
                    return;

                // When both hands qualify, a positive turn picks the left and a negative turn
                // picks the right.
                activeHand = leftTakes && (!rightTakes || direction > 0f) ? Hand.Left : Hand.Right;
                transferDirection = direction;
                transferStart = activeHand == Hand.Left ? leftArc : rightArc;
                transferProgress = 0f;
                landing = false;
                return;
            }

            // A reversed turn, a still wheel, or a gear shift lands the moving hand.
            if (sweepDelta * transferDirection < -0.001f || stillTime >= 0.16f || shiftWeight > 0f)
                landing = true;

            if (landing)
            {
                // A hand that lands before its release was visible is first opened to the 0.4
                // minimum at a rate of 1 per 0.06 s. Only then does it count as released.
                if (transferOpen > 0f && lastHand != activeHand && shiftWeight <= 0f)
                {
                    transferOpen = Mathf.MoveTowards(transferOpen, MinimumRelease, dt / 0.06f);
                    if (transferOpen >= MinimumRelease)
                        lastHand = activeHand;
                    return;
                }

                if (transferOpen > 0f)
                    lastHand = activeHand;
                // Fingers close over 0.1 s. The transfer ends only once they are fully closed.
                transferOpen = Mathf.MoveTowards(transferOpen, 0f, dt / 0.1f);
                if (transferOpen > 0f)
                    return;
            }
            else
            {
                // Progress follows wheel travel over 44 degrees but cannot advance faster than 1
                // per 0.1 s. For example, 11 degrees in one 0.025 s frame adds 0.25.
                transferProgress = Mathf.Min(1f, transferProgress + Mathf.Min(Mathf.Abs(sweepDelta) / TransferArc, dt / 0.1f));
                float progress = transferProgress;
                // At progress 1 the hand sits 44 − 120 = 76 degrees against the turn. For example,
                // the left hand starting at 12 on a positive turn lands at −64, the far edge of
                // its window.
                float carry = transferStart + transferDirection * (TransferArc * progress - 120f * Ease(progress));
                if (activeHand == Hand.Left)
                    leftArc = carry;
                else
                    rightArc = carry;
                // Openness rises over the first 28% of the transfer, stays at 1 in the middle, and
                // falls over the last 28%, using the same quintic ease.
                transferOpen = Ease(Mathf.Clamp01(Mathf.Min(progress, 1f - progress) / 0.28f));
                if (transferOpen >= MinimumRelease)
                    lastHand = activeHand;
                if (progress < 1f)
                    return;
            }

            // Clearing carrySinceLanding means the wheel must turn another 8 degrees before the
            // next transfer.
            activeHand = Hand.None;
            carrySinceLanding = 0f;
        }

        private static float CarryGrip(float arc, float travel, float center)
        {
            // Adds the wheel travel but keeps the arc within the hand's window. The window widens
            // to include the current arc, so an arc already outside it is not snapped back. For
            // example, arc 12 with travel 5 around −26 stays at 12, so the hand rests while the
            // wheel slides past.
            return Mathf.Clamp(arc + travel, Mathf.Min(arc, center - CarryLimit), Mathf.Max(arc, center + CarryLimit));
        }

        private static float Ease(float t)
        {
            // Quintic ease 6t⁵ − 15t⁴ + 10t³: 0 maps to 0, 0.5 to 0.5 and 1 to 1, with zero slope
            // at both ends.
            return t * t * t * (10f + t * (-15f + 6f * t));
        }

        private static void ApplyFingers(FingerPose[] fingers, float openness)
        {
            for (int i = 0; i < fingers.Length; i++)
                fingers[i].Apply(openness);
        }

        /// <summary>
        /// Two-bone IK that keeps the elbow on its current side of the shoulder-to-goal line, then
        /// sets the hand's world rotation outright. It does nothing if either bone is shorter than
        /// 1 mm or the goal sits on the shoulder.
        /// </summary>
        private static void SolveArm(Transform upper, Transform fore, Transform hand, Vector3 goal, Quaternion rotation)
        {
            Vector3 origin = upper.position;
            Vector3 toFore = fore.position - origin;
            Vector3 toHand = hand.position - origin;
            Vector3 toGoal = goal - origin;
            float upperLength = toFore.magnitude;
            float foreLength = (toHand - toFore).magnitude;
            if (upperLength < 0.001f || foreLength < 0.001f || toGoal.sqrMagnitude < 0.000001f)
                return;

            Vector3 direction = toGoal.normalized;
            // The elbow's offset from the shoulder-to-hand line, flattened against the goal
            // direction, gives the bend side. When the arm is straight, the upper arm's down and
            // then right axes are used instead.
            Vector3 bend = Vector3.ProjectOnPlane(toFore, toHand);
            bend = Vector3.ProjectOnPlane(bend, direction).normalized;
            if (bend.sqrMagnitude < 0.5f)
                bend = Vector3.ProjectOnPlane(-upper.up, direction).normalized;
            if (bend.sqrMagnitude < 0.5f)
                bend = Vector3.ProjectOnPlane(upper.right, direction).normalized;

            // Clamps the goal distance to lengths a triangle can form. A goal beyond reach
            // straightens the arm toward it instead of failing.
            float reach = Mathf.Clamp(toGoal.magnitude, Mathf.Abs(upperLength - foreLength) + 0.0001f, upperLength + foreLength - 0.0001f);
            // Law of cosines. For example, an upper arm of 0.3, a forearm of 0.25 and a reach of
            // 0.4 give along = 0.1875 / 0.8 ≈ 0.234 and across ≈ 0.187.
            float along = (upperLength * upperLength - foreLength * foreLength + reach * reach) / (2f * reach);
            float across = Mathf.Sqrt(Mathf.Max(0f, upperLength * upperLength - along * along));
            Vector3 elbow = direction * along + bend * across;
            upper.rotation = Quaternion.FromToRotation(toFore, elbow) * upper.rotation;

            Vector3 wrist = origin + direction * reach;
            // The upper arm is rotated first, so the forearm aims from its moved position toward
            // the wrist point.
            fore.rotation = Quaternion.FromToRotation(hand.position - fore.position, wrist - fore.position) * fore.rotation;
            hand.rotation = rotation;
        }

        /// <summary>
        /// Pre-multiplies a world-space rotation in degrees, so children inherit the turn. An
        /// unassigned bone is ignored.
        /// </summary>
        private static void Turn(Transform bone, Vector3 axis, float angle)
        {
            if (bone)
                bone.rotation = Quaternion.AngleAxis(angle, axis) * bone.rotation;
        }

        /// <summary>
        /// Without a gearbox or shift grip, the hand stays on the wheel and the lever is left
        /// alone. The first call snaps the lever to the current gear, and any later gear change
        /// restarts the Reach phase from the lever's current rotation.
        /// </summary>
        private void UpdateShifter(float dt)
        {
            if (!gearbox || !shiftGrip)
            {
                shiftWeight = 0f;
                return;
            }

            int gear = ReadGear();

            if (!hasGear)
            {
                hasGear = true;
                leverGear = gear;
                SetLever(GateRotation(gear));
            }
            else if (gear != leverGear)
            {
                leverGear = gear;
                // Starts the next gate swing from wherever the lever is now, so a gear change
                // mid-shift does not jump.
                gateStart = shifterPivot ? shifterPivot.localRotation : leverRest;
                phase = ShiftPhase.Reach;
            }

            switch (phase)
            {
                case ShiftPhase.Reach:
                    shiftWeight = Mathf.MoveTowards(shiftWeight, 1f, dt / reachTime);
                    if (shiftWeight >= 1f)
                    {
                        gateProgress = 0f;
                        phase = ShiftPhase.Gate;
                    }
                    break;

                case ShiftPhase.Gate:
                    gateProgress = Mathf.MoveTowards(gateProgress, 1f, dt / gateTime);
                    // In the first half of the eased gate move the lever returns to neutral, and
                    // in the second half it swings to the new gear.
                    float eased = Mathf.SmoothStep(0f, 1f, gateProgress);
                    SetLever(eased < 0.5f
                        ? Quaternion.Slerp(gateStart, leverRest, eased * 2f)
                        : Quaternion.Slerp(leverRest, GateRotation(leverGear), (eased - 0.5f) * 2f));
                    if (gateProgress >= 1f)
                        phase = ShiftPhase.Return;
                    break;

                case ShiftPhase.Return:
                    shiftWeight = Mathf.MoveTowards(shiftWeight, 0f, dt / returnTime);
                    if (shiftWeight <= 0f)
                        phase = ShiftPhase.Idle;
                    break;
            }
        }

        /// <summary>
        /// An automatic DNRP box without override reports its selector. A box that is shifting
        /// reports the gear it is heading to, so the hand moves at once. Otherwise reverse, neutral
        /// and park come from the gear state, and any other gear reads as the manual gear or Drive.
        /// </summary>
        private int ReadGear()
        {
            bool autonomous = !gearbox.overrideGear;
            if (autonomous && gearbox.transmissionType == RCCP_Gearbox.TransmissionType.Automatic_DNRP)
            {
                switch (gearbox.automaticGearSelector)
                {
                    case RCCP_Gearbox.SemiAutomaticDNRPGear.R: return Reverse;
                    case RCCP_Gearbox.SemiAutomaticDNRPGear.N: return Neutral;
                    case RCCP_Gearbox.SemiAutomaticDNRPGear.P: return Park;
                    default: return Drive;
                }
            }

            bool manual = gearbox.transmissionType == RCCP_Gearbox.TransmissionType.Manual;
            if (autonomous && gearbox.shiftingNow)
                return gearbox.TargetGear == -1 ? Reverse : manual ? gearbox.TargetGear : Drive;

            // A null gear state matches no case and falls through to the gear number.
            switch (gearbox.currentGearState?.gearState)
            {
                case RCCP_Gearbox.CurrentGearState.GearState.InReverseGear: return Reverse;
                case RCCP_Gearbox.CurrentGearState.GearState.Neutral: return Neutral;
                case RCCP_Gearbox.CurrentGearState.GearState.Park: return Park;
            }

            return manual ? gearbox.currentGear : Drive;
        }

        private Quaternion GateRotation(int gear)
        {
            switch (gear)
            {
                case Neutral: return leverRest;
                case Park: return leverRest * Quaternion.Euler(gateAngle * 1.5f, 0f, 0f);
                case Drive: return leverRest * Quaternion.Euler(-gateAngle, 0f, 0f);
                case Reverse: return leverRest * Quaternion.Euler(-gateAngle, 0f, -gateAngle * 1.45f);
            }

            // Numbered gears follow an H pattern: gears 0–1 use the first rail, 2–3 the middle and
            // 4 and up the last. Even gears tilt one way and odd gears the other. For example,
            // gear 3 is rail 0 and side −1, giving Euler(−12, 0, 0) at the default angle.
            int rail = Mathf.Clamp(gear / 2, 0, 2) - 1;
            int side = gear % 2 == 0 ? 1 : -1;
            return leverRest * Quaternion.Euler(side * gateAngle, 0f, -rail * gateAngle);
        }

        /// <summary>
        /// Skipped when no shifter pivot is assigned, while the hand timing still runs.
        /// </summary>
        private void SetLever(Quaternion rotation)
        {
            if (shifterPivot)
                shifterPivot.localRotation = rotation;
        }
    }
}
