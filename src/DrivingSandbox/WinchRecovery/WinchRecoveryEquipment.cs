/*
 * Runs a recovery truck's boom, rear underlift and winch cable, and lets the winch pull on a
 * rigidbody found behind the vehicle. Update reads player input, turns the two hydraulic hinges
 * and leaves spool and pump demand in fields. FixedUpdate turns that demand into cable length,
 * then applies a spring-damper tension along the path that RecoveryCablePath solves between the
 * outlet and the load. LateUpdate spins the drum, lays out the cable and hook, and fades the motor
 * loops. Awake disables the component unless every rig hinge and pin is assigned and no other
 * winch component is present.
 */
using QualeVo.DrivingSandbox.WinchRecovery;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace QualeVo.DrivingSandbox.WinchRecovery
{
    /// <summary>
    /// A negative order runs these callbacks ahead of scripts at the default order of zero.
    /// </summary>
    [DefaultExecutionOrder(-8)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RCCP_CarController))]
    [AddComponentMenu("")] // The supplied prefab wires the rig itself, so it stays out of the Add Component menu.
    public sealed class WinchRecoveryEquipment : MonoBehaviour, IRCCP_Winch
    {
        [Header("Rig (Recovery Truck 6x6 only)")]
        [Tooltip("Recovery boom hinge. Positive control raises the rear of the boom.")]
        public Transform boom;
        [Tooltip("Rear underlift hinge. Positive control lowers the shoes.")]
        public Transform underlift;
        [Tooltip("Winch drum pivot with the wrapped cable mesh.")]
        public Transform drum;
        [Tooltip("Hydraulic barrel pivot at the fixed pin, pointing along local negative X.")]
        public Transform barrel;
        [Tooltip("Hydraulic rod pivot at the moving pin, pointing along local negative X.")]
        public Transform rod;
        [Tooltip("Fixed hydraulic pin marker under the boom mount.")]
        public Transform basePin;
        [Tooltip("Moving hydraulic pin marker under the boom.")]
        public Transform boomPin;
        [Tooltip("Guide that routes the cable over the boom hinge.")]
        [SerializeField] private Transform boomCableGuide;
        [Tooltip("Cable exit at the boom tip, where the load pulls on the truck.")]
        [SerializeField] private Transform boomCableExit;
        [Tooltip("Cable path and fallback renderer for prefabs without a cable mesh.")]
        [SerializeField] private LineRenderer cable;
        [Tooltip("Mesh filter for the round winch cable. Its object also needs a mesh renderer.")]
        [SerializeField] private MeshFilter cableMesh;
        [Tooltip("Hook mesh. Its parent sets the parked pose and its local positive Z axis points toward the cable socket.")]
        [SerializeField] private MeshRenderer cableHook;

        [field: Header("Cable")]
        [field: SerializeField, Tooltip("Rear probe at bumper height (WinchCableExit on the supplied truck). ATTACH casts a ray backward from this point to find the load.")]
        public Transform CableStart { get; private set; }
        /// <summary>
        /// Attach distance and cable drawing start from the boom tip exit when one is assigned;
        /// without it they start from the rear probe.
        /// </summary>
        public Transform CableOutlet => boomCableExit ? boomCableExit : CableStart;

        [Header("Speeds")]
        [Min(0f), Tooltip("Cable payout speed at full input, in meters per second.")]
        public float payOutSpeed = 1f;
        [Min(0f), Tooltip("Cable reel-in speed at full input, in meters per second.")]
        public float reelInSpeed = 1f;
        [Header("Audio")]
        [SerializeField, Tooltip("Hydraulic pump loop for the boom and rear lift.")] private AudioClip hydraulicLoop;
        [SerializeField, Tooltip("Winch motor loop for movement in either direction.")] private AudioClip winchLoop;

        /// <summary>
        /// The hinge angles are in degrees from the rest pose: the boom moves from 0 down to -43,
        /// the underlift from 0 up to 28, each at 20 degrees per second at full input.
        /// </summary>
        const float BoomLimit = -43f, UnderliftLimit = 28f, BoomSpeed = 20f, UnderliftSpeed = 20f;
        /// <summary>
        /// The drum turns by cable length divided by this radius, in radians: 1 m of cable gives
        /// about 4.35 rad, or 249 degrees.
        /// </summary>
        const float DrumRadius = 0.23f, HookSocketOffset = 0.25f;
        /// <summary>
        /// CableCapacity caps the paid-out length. CloseDistance is both the shortest attach
        /// distance and the shortest cable while loaded. Tension never exceeds MaximumPull, and
        /// Stiffness is the force per meter of stretch.
        /// </summary>
        const float CableCapacity = 18f, CloseDistance = 0.75f, MaximumPull = 70e3f, Stiffness = 95e3f;

        RCCP_CarController car;
        AudioSource hydraulicAudio, winchAudio;
        /// <summary>
        /// Update rewrites this value and spoolInput every frame, and FixedUpdate reads them, so
        /// their value is the last rendered frame's input.
        /// </summary>
        float hydraulicDemand;
        bool winchMoving;
        Quaternion boomRest, underliftRest, drumRest, barrelRest, rodRest;
        /// <summary>
        /// uiSpoolInput is written only through the interface and keeps its value until the UI
        /// changes it or the component resets.
        /// </summary>
        float boomAngle, underliftAngle, spoolInput, uiSpoolInput;
        InputAction attachAction, detachAction, boomAction, liftAction, cableAction;
        InputAction equipmentModifier, winchButton, stickVertical, stickHorizontal;
        /// <summary>
        /// Holds the input time of the winch button press. It is null when no press is pending or
        /// the gesture was cancelled.
        /// </summary>
        private double? hookPressTime;
        private const double HookHoldSeconds = 0.5; // below this, a release attaches
        /// <summary>
        /// Stored in the load's local space so the anchor follows the load as it moves and turns.
        /// </summary>
        Vector3 loadAnchor;
        /// <summary>
        /// Tells the drawing code whether the latest FixedUpdate solved a path to the attached
        /// load.
        /// </summary>
        bool cablePathValid;
        private readonly RecoveryCablePath cablePath = new RecoveryCablePath();

        public Rigidbody AttachedLoad { get; private set; }
        public float WinchLength { get; private set; }
        public float WinchTension { get; private set; }
        public float LastAttachFailTime { get; private set; } = -1f;
        public bool IsReady => !setupFailed && boom && underlift && drum && barrel && rod && basePin && boomPin;

        private RecoveryCableTube cableTube;
        bool IRCCP_Winch.HasWinchLoad => AttachedLoad != null;

        bool setupFailed;

        /// <summary>
        /// Runs the same checks as TryAttachWinchLoad but changes no state, so UI can poll it. The
        /// cable must already be paid out to at least CloseDistance.
        /// </summary>
        public bool IsLoadInReach => !AttachedLoad && CanUsePlayerControls() && WinchLength >= CloseDistance && TryFindRearContact(out var hit) && CanAttachLoad(hit.rigidbody, hit.point);

        void Awake()
        {
            // A second IRCCP_Winch on the same object fails setup, so IsReady stays false and the
            // component stays disabled.
            foreach (var other in GetComponents<IRCCP_Winch>())
            {
                if (other != (IRCCP_Winch)this)
                {
                    Debug.LogWarning($"Winch Recovery Equipment on '{name}': the vehicle also has {other.GetType().Name}. Remove one of the two winch components. This winch stays disabled.", this);
                    setupFailed = true;
                    enabled = false;
                    return;
                }
            }

            // Builds a single warning from the names of the empty slots. For example, a missing
            // boom and rod give "Boom, Rod".
            string[] names = { "Boom", "Underlift", "Drum", "Barrel", "Rod", "Base Pin", "Boom Pin" };
            Transform[] assigned = { boom, underlift, drum, barrel, rod, basePin, boomPin };
            string missing = null;
            for (int i = 0; i < assigned.Length; i++)
                if (!assigned[i])
                    missing = missing == null ? names[i] : missing + ", " + names[i];
            if (missing != null)
            {
                Debug.LogWarning($"Winch Recovery Equipment on '{name}': {missing} not assigned. The equipment works only with the Recovery Truck 6x6 rig. Use the supplied Recovery Truck 6x6 prefab.", this);
                setupFailed = true;
                enabled = false;
                return;
            }

            car = GetComponent<RCCP_CarController>();
            // Every later pose multiplies these rest rotations by an angle, so all angles are
            // measured from the authored pose.
            boomRest = boom.localRotation;
            underliftRest = underlift.localRotation;
            drumRest = drum.localRotation;
            barrelRest = barrel.localRotation;
            rodRest = rod.localRotation;
            // The round tube is used only when its mesh renderer has a material; otherwise the
            // LineRenderer itself draws the cable.
            if (cableMesh && cableMesh.TryGetComponent(out MeshRenderer renderer) && renderer.sharedMaterial)
                cableTube = new RecoveryCableTube(cableMesh, renderer);
        }

        void Start()
        {
            var audio = car.Audio;
            // Uses the car's own audio component for the mixer group when it has one, otherwise
            // the mixer from the shared settings.
            var group = audio ? audio.GroupFor(RCCP_AudioCategory.Other) : RCCP_Audio.GroupFor(RCCP_Settings.Instance?.audioMixer, RCCP_AudioCategory.Other);
            hydraulicAudio = CreateMotionAudio(basePin.gameObject, group, "Recovery Hydraulic Pump", hydraulicLoop);
            winchAudio = CreateMotionAudio(drum.gameObject, group, "Recovery Winch Motor", winchLoop);
        }

        static AudioSource CreateMotionAudio(GameObject owner, AudioMixerGroup group, string name, AudioClip clip)
        {
            // A missing clip yields a null source, which UpdateMotionAudio and StopMotionAudio
            // skip.
            if (!clip) return null;
            var source = RCCP_AudioSource.NewAudioSource(group, owner, name, 4f, 30f, 0f, clip, true, false, false, 128);
            source.dopplerLevel = 0f;
            // Loads the clip data up front if it is still unloaded.
            if (clip.loadState == AudioDataLoadState.Unloaded) clip.LoadAudioData();
            return source;
        }
        void OnEnable()
        {
            // Actions are looked up without throwing, so a missing asset or action leaves the
            // field null and ReadInput and IsEquipmentModifierHeld fall back to direct gamepad or
            // keyboard reads.
            var actions = RCCP_InputActions.Instance?.inputActions;
            attachAction = actions?.FindAction("Vehicle/Winch Attach", false);
            detachAction = actions?.FindAction("Vehicle/Winch Detach", false);
            boomAction = actions?.FindAction("Vehicle/Recovery Boom", false);
            liftAction = actions?.FindAction("Vehicle/Recovery Rear Lift", false);
            cableAction = actions?.FindAction("Vehicle/Recovery Cable", false);
            equipmentModifier = actions?.FindAction("Vehicle/Recovery Equipment Modifier", false);
            winchButton = actions?.FindAction("Vehicle/Recovery Winch Button", false);
            stickVertical = actions?.FindAction("Vehicle/Recovery Stick Vertical", false);
            stickHorizontal = actions?.FindAction("Vehicle/Recovery Stick Horizontal", false);
            // These handlers are removed again in OnDisable, so each enable adds them only once.
            if (equipmentModifier != null)
                equipmentModifier.performed += CancelSoloHook;
            if (winchButton != null)
            {
                winchButton.performed += BeginSoloHook;
                winchButton.canceled += EndSoloHook;
            }
        }

        /// <summary>
        /// Pressing the modifier voids a pending hook gesture, since modifier plus winch button is
        /// the spool combination in ReadInput.
        /// </summary>
        void CancelSoloHook(InputAction.CallbackContext context) => hookPressTime = null;

        /// <summary>
        /// No timing starts while the modifier is held or controls are blocked; the null then makes
        /// the release do nothing.
        /// </summary>
        void BeginSoloHook(InputAction.CallbackContext context) => hookPressTime = IsEquipmentModifierHeld() || !CanUsePlayerControls() ? default(double?) : context.time;

        /// <summary>Hold past the threshold detaches; a short release starts the attempt.</summary>
        void EndSoloHook(InputAction.CallbackContext context)
        {
            // The pending press is consumed before any check, so each press can trigger at most
            // one attach or detach.
            var pressedAt = hookPressTime;
            hookPressTime = null;
            if (!pressedAt.HasValue || IsEquipmentModifierHeld() || !CanUsePlayerControls()) return;
            // A cancel that arrives while the button still reads as pressed is not treated as a
            // release.
            if (context.control is ButtonControl button && button.isPressed) return;
            // For example, a press at 10.0 s released at 10.3 s tries to attach, while a release
            // at 10.6 s detaches.
            if (context.time - pressedAt.Value >= HookHoldSeconds)
                DetachLoad();
            else
                TryAttachWinchLoad();
        }

        void Update()
        {
            // Clearing the outputs first means blocked controls leave FixedUpdate with no spool or
            // pump demand.
            spoolInput = 0f;
            hydraulicDemand = 0f;
            if (!CanUsePlayerControls()) { hookPressTime = null; return; }
            var input = ReadInput();
            float deltaTime = Time.deltaTime;
            // These previous angles show afterwards whether the clamp let a hinge actually move.
            float previousBoomAngle = boomAngle, previousUnderliftAngle = underliftAngle;
            if (input.x != 0f)
            {
                // Positive input lowers the angle toward BoomLimit. At full input and a 0.02 s
                // frame the boom moves 0.4 degrees, so a full sweep takes about 2.15 s.
                boomAngle = Mathf.Clamp(boomAngle - input.x * BoomSpeed * deltaTime, BoomLimit, 0f);
                boom.localRotation = boomRest * Quaternion.AngleAxis(boomAngle, Vector3.right);
                // The barrel (fixed) and rod (moving) pivots swing to aim at the measured pins.
                Vector3 pinLine = boomPin.position - basePin.position;
                AimAtPin(barrel, barrelRest, pinLine);
                AimAtPin(rod, rodRest, -pinLine);
            }
            if (input.y != 0f)
            {
                underliftAngle = Mathf.Clamp(underliftAngle + input.y * UnderliftSpeed * deltaTime, 0f, UnderliftLimit);
                underlift.localRotation = underliftRest * Quaternion.AngleAxis(underliftAngle, Vector3.right);
            }
            // Pushing against a limit leaves the angle unchanged, so it adds no pump demand, sound
            // or engine load.
            float boomDemand = boomAngle != previousBoomAngle ? Mathf.Abs(input.x) : 0f;
            float underliftDemand = underliftAngle != previousUnderliftAngle ? Mathf.Abs(input.y) : 0f;
            hydraulicDemand = Mathf.Max(boomDemand, underliftDemand);
            spoolInput = input.z;
            // Detach is checked first, so if both actions fire in one frame only the detach
            // happens.
            if (detachAction != null && detachAction.enabled && detachAction.WasPerformedThisFrame())
                DetachLoad();
            else if (attachAction != null && attachAction.enabled && attachAction.WasPerformedThisFrame())
                TryAttachWinchLoad();
        }
        bool CanUsePlayerControls()
        {
            // Any paused, typing, photo, replay or layout editing state blocks every equipment
            // control.
            if (!isActiveAndEnabled || !car || !car.IsControllableByPlayer() || RCCP_InputManager.IsTypingInInputField || Time.timeScale <= 0f || RCCP_PhotoMode.IsActive || RCCP_ReplayDirector.IsActive || RCCP_UI_MobileLayoutManager.IsAnyEditing) return false;
            var manager = RCCP_Singleton<RCCP_SceneManager>.Instance;
            // Only the scene's active player vehicle responds, and only while its canvas has no
            // menu open.
            return manager.activePlayerVehicle == car && (!manager.activePlayerCanvas || !manager.activePlayerCanvas.IsMenuOpen);
        }
        /// <summary>
        /// FixedUpdate adds this value to the input spool and clamps the sum to the range -1 to 1.
        /// </summary>
        void IRCCP_Winch.SetWinchSpool(float value) => uiSpoolInput = value;
        void IRCCP_Winch.DetachWinchLoad() { if (CanUsePlayerControls()) DetachLoad(); }
        /// <summary>
        /// Records LastAttachFailTime in unscaled time only for a real failed attempt, not when
        /// controls are blocked or a load is already attached.
        /// </summary>
        public bool TryAttachWinchLoad()
        {
            if (!CanUsePlayerControls() || AttachedLoad) return false;
            bool attached = WinchLength >= CloseDistance && TryFindRearContact(out var hit) && TryAttachLoad(hit.rigidbody, hit.point);
            if (!attached) LastAttachFailTime = Time.unscaledTime;
            return attached;
        }
        /// <summary>
        /// The ray range is the paid-out length plus the probe-to-outlet gap. For example, 5 m of
        /// cable with the outlet 2 m from the probe gives a 7 m ray straight backward, ignoring
        /// triggers.
        /// </summary>
        bool TryFindRearContact(out RaycastHit hit)
        {
            hit = default;
            if (!CableStart) return false;
            var start = CableStart.position;
            float range = WinchLength + Vector3.Distance(start, CableOutlet.position);
            return Physics.Raycast(start, -transform.forward, out hit, range, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Callers can attach any body that passes CanAttachLoad. The path is marked unsolved until
        /// the next FixedUpdate solves it.
        /// </summary>
        public bool TryAttachLoad(Rigidbody load, Vector3 worldPoint)
        {
            if (!CanAttachLoad(load, worldPoint)) return false;
            loadAnchor = load.transform.InverseTransformPoint(worldPoint);
            AttachedLoad = load; LastAttachFailTime = -1f;
            cablePathValid = false;
            return true;
        }
        /// <summary>
        /// The hit is measured again from the outlet. With 5 m paid out, a point 6 m from the
        /// outlet is rejected even if the longer ray reached it.
        /// </summary>
        bool CanAttachLoad(Rigidbody load, Vector3 worldPoint)
        {
            if (!isActiveAndEnabled || !car || !CableOutlet || !load || !load.gameObject.activeInHierarchy || load.isKinematic || load == car.Rigid || load.transform.IsChildOf(transform) || !float.IsFinite(worldPoint.sqrMagnitude) || AttachedLoad) return false;
            float distance = Vector3.Distance(CableOutlet.position, worldPoint);
            return distance >= CloseDistance && distance <= WinchLength;
        }
        /// <summary>
        /// Leaves WinchLength as it is, so the freed cable stays paid out.
        /// </summary>
        public void DetachLoad()
        {
            AttachedLoad = null; WinchTension = 0f; cablePathValid = false;
        }

        /// <summary>
        /// Detaches the load, fully rewinds the cable and returns every hinge and the drum to its
        /// rest pose.
        /// </summary>
        internal void ResetForRetry()
        {
            DetachLoad();
            WinchLength = 0f; LastAttachFailTime = -1f;
            spoolInput = uiSpoolInput = hydraulicDemand = 0f; winchMoving = false; hookPressTime = null;
            boomAngle = underliftAngle = 0f;
            boom.localRotation = boomRest;
            underlift.localRotation = underliftRest;
            barrel.localRotation = barrelRest;
            rod.localRotation = rodRest;
            drum.localRotation = drumRest;
        }

        void FixedUpdate()
        {
            // During replay no power is requested, no cable moves and no force is applied.
            if (RCCP.IsReplayActive) { winchMoving = false; return; }
            if (hydraulicDemand > 0f && CanUsePlayerControls()) RequestEquipmentPower(hydraulicDemand, 0f);
            winchMoving = false;
            var outlet = CableOutlet;
            if (!outlet) return;
            // A load that was deactivated, destroyed or made kinematic is released before any
            // force is computed.
            if (!AttachedLoad || !AttachedLoad.gameObject.activeInHierarchy || AttachedLoad.isKinematic) DetachLoad();

            // Blocked controls zero any combined spool demand, including a value the UI has left
            // set.
            float speed = spoolInput + uiSpoolInput;
            if (speed != 0f) speed = CanUsePlayerControls() ? Mathf.Clamp(speed, -1f, 1f) : 0f;
            // Positive speed pays out and negative speed reels in, and each direction uses its own
            // rate.
            float requestedSpeed = Mathf.Max(0f, speed >= 0f ? payOutSpeed : reelInSpeed);
            float previousLength = WinchLength;
            // Reeling in stalls while the cable already pulls at its limit.
            if (speed >= 0f || WinchTension < MaximumPull)
                WinchLength = Mathf.Clamp(WinchLength + speed * requestedSpeed * Time.fixedDeltaTime, AttachedLoad ? CloseDistance : 0f, CableCapacity);
            winchMoving = WinchLength != previousLength;
            // A reel-in held back by full tension still counts as work, so the engine is loaded
            // even though the length does not change.
            bool stalled = speed < 0f && requestedSpeed > 0f && AttachedLoad && WinchLength > CloseDistance && WinchTension >= MaximumPull;
            if (winchMoving || stalled) RequestEquipmentPower(Mathf.Abs(speed), Mathf.Clamp01(WinchTension / MaximumPull));
            // Tension is cleared here and recomputed below only for a taut cable to a load, so
            // slack or no load leaves it at zero.
            WinchTension = 0f;

            if (!AttachedLoad) return;
            var body = car.Rigid;
            Vector3 carAnchor = outlet.position, loadAnchorWorld = AttachedLoad.transform.TransformPoint(loadAnchor);
            cablePathValid = cablePath.Solve(carAnchor, loadAnchorWorld);
            // A cable shorter than the allowed length is slack and applies no force.
            if (!cablePathValid || cablePath.Length <= WinchLength) return;

            // Each end pulls toward its nearest interior path point, so the force follows a cable
            // routed around obstacles rather than the straight line.
            Vector3 pull = (cablePath[1] - carAnchor).normalized, loadPull = (cablePath[cablePath.Count - 2] - loadAnchorWorld).normalized;
            // This is the rate at which the two anchors move apart along the cable; a positive
            // value adds damping force.
            float pullSpeed = -Vector3.Dot(body.GetPointVelocity(carAnchor), pull) - Vector3.Dot(AttachedLoad.GetPointVelocity(loadAnchorWorld), loadPull);
            // Holds the sum of inverse masses; a kinematic truck contributes nothing.
            float effectiveMass = 1f / AttachedLoad.mass + (body.isKinematic ? 0f : 1f / body.mass);
            // 1.6·sqrt(k/sum of inverse masses) is 0.8 of the 2·sqrt(k·m) critical value. For 2000
            // kg and 10000 kg bodies this gives about 20100 per meter per second.
            float criticalDamping = 1.6f * Mathf.Sqrt(Stiffness / effectiveMass);
            // For example, 0.1 m of stretch gives 9500 from the spring before damping, and the
            // result is kept between 0 and 70000.
            WinchTension = Mathf.Clamp(Stiffness * (cablePath.Length - WinchLength) + criticalDamping * pullSpeed, 0f, MaximumPull);
            if (!body.isKinematic) body.AddForceAtPosition(pull * WinchTension, carAnchor, ForceMode.Force);
            AttachedLoad.AddForceAtPosition(loadPull * WinchTension, loadAnchorWorld, ForceMode.Force);
        }

        /// <summary>
        /// At full command and half tension, power is 0.8 and the RPM target is 1750. The pump
        /// always passes zero tension, so its target tops out at 1600 RPM.
        /// </summary>
        void RequestEquipmentPower(float command, float tension)
        {
            var engine = car.Engine;
            if (!engine || !engine.isActiveAndEnabled) return;
            float power = command * Mathf.Lerp(0.6f, 1f, tension);
            float rpm = Mathf.Lerp(engine.minEngineRPM, Mathf.Lerp(1600f, 1900f, tension), command);
            engine.RequestAuxiliaryPower(rpm, power);
        }

        void LateUpdate()
        {
            UpdateMotionAudio(hydraulicAudio, hydraulicDemand > 0f, 0.52f);
            UpdateMotionAudio(winchAudio, winchMoving, 0.48f);
            // The drum angle comes from the full length each frame, so it never drifts.
            drum.localRotation = drumRest * Quaternion.AngleAxis(WinchLength / DrumRadius * Mathf.Rad2Deg, Vector3.right);
            bool updated = UpdateCablePoints();
            // The tube is given the LineRenderer's points, so the line itself stays hidden
            // whenever a tube exists.
            if (cable) cable.enabled = updated && cableTube == null;
            if (updated) cableTube?.Draw(cable); else cableTube?.Hide();
        }

        /// <summary>
        /// Fills the LineRenderer with up to two fixed points (drum top, boom guide), then the
        /// outlet, any path or sag points and the cable end. Returns false when there is nothing to
        /// draw.
        /// </summary>
        bool UpdateCablePoints()
        {
            var outlet = CableOutlet;
            if (!outlet || !cable)
            {
                if (cableHook) cableHook.enabled = false;
                return false;
            }

            bool hasGuide = boomCableGuide && boomCableExit;
            // The cable counts as deployed once more than 1 cm is out; with a load attached, the
            // path must also be solved.
            bool deployed = WinchLength > 0.01f && (!AttachedLoad || cablePathValid);
            var socket = cableHook ? cableHook.transform : null;
            var storageGuide = socket ? socket.parent : null;
            // The | binds tighter than &&, so the hook shows when it has a parent and either no
            // load is attached or the cable is deployed.
            bool stored = storageGuide && !AttachedLoad | deployed;
            if (cableHook) cableHook.enabled = stored;
            if (!hasGuide && !deployed && !stored) return false;

            Vector3 start = outlet.position, end = start;
            if (deployed) end = AttachedLoad ? AttachedLoad.transform.TransformPoint(loadAnchor) : GetFreeCableEnd(start);
            if (stored && !AttachedLoad)
            {
                Vector3 guide = storageGuide.position;
                // For example, with the parked guide 0.3 m from the outlet and the free end 0.6 m
                // away, the blend is 0.5, halfway between the guide and the end.
                float blend = Mathf.InverseLerp(Vector3.Distance(start, guide), 0.9f, Vector3.Distance(start, end));
                end = Vector3.Lerp(guide, end, blend);
            }

            int fixedStart = hasGuide ? 2 : 0;
            // A solved path is drawn only when it has points between its ends.
            bool usePath = deployed && AttachedLoad && cablePath.Count > 2;
            float partLength = Vector3.Distance(start, end) * 0.5f;
            bool sagPart = deployed && !usePath && (!stored || partLength > HookSocketOffset);
            // For example, a guide and a sagging free cable give 2 + 3 = 5 points: drum top,
            // guide, outlet, sag and end.
            int count = 1;
            if (usePath) count = cablePath.Count;
            else if (deployed || stored) count = sagPart ? 3 : 2;
            cable.positionCount = fixedStart + count;

            if (hasGuide)
            {
                cable.SetPosition(0, drum.position + transform.up * DrumRadius);
                cable.SetPosition(1, boomCableGuide.position);
            }

            cable.SetPosition(fixedStart, start);
            if (!deployed && !stored) return true;

            Vector3 prior = start;
            if (usePath)
            {
                for (int i = 1; i < cablePath.Count - 1; i++)
                    cable.SetPosition(fixedStart + i, cablePath[i]);
                prior = cablePath[cablePath.Count - 2];
            }
            else if (sagPart)
            {
                // Spare cable beyond the straight distance hangs as one dip at the midpoint.
                float reserveMeters = WinchLength - partLength * 2f;
                // With the hook shown, the dip is capped so it stays within the half span minus
                // the socket offset.
                float maximumSag = stored ? Mathf.Min(0.35f, partLength - HookSocketOffset) : 0.35f;
                Vector3 sag = (start + end) * 0.5f + Vector3.down * Mathf.Clamp(reserveMeters, 0f, maximumSag);
                // If FindBox reports a hit on either half, the dip is dropped and the midpoint is
                // used.
                if (cablePath.FindBox(start, sag, out _) || cablePath.FindBox(sag, end, out _))
                    sag = (start + end) * 0.5f;

                cable.SetPosition(fixedStart + 1, sag);
                prior = sag;
            }

            if (stored)
            {
                // The hook hangs at the cable end, turned toward the previous cable point.
                Vector3 toPrior = prior - end;
                Quaternion hookRotation = storageGuide.rotation;
                if (toPrior.sqrMagnitude > 1e-8f)
                    hookRotation = Quaternion.FromToRotation(storageGuide.forward, toPrior) * hookRotation;
                socket.SetPositionAndRotation(end, hookRotation);
                // The line ends at the hook's socket, 0.25 m along its forward axis, rather than
                // at the hook's origin.
                end = socket.TransformPoint(Vector3.forward * HookSocketOffset);
            }

            cable.SetPosition(cable.positionCount - 1, end);
            return true;
        }

        /// <summary>
        /// An unloaded cable reaches toward a rear contact, or straight back, but never farther
        /// than its paid-out length from the outlet.
        /// </summary>
        Vector3 GetFreeCableEnd(Vector3 start)
        {
            Vector3 rearPoint = start - transform.forward * WinchLength;
            if (boomCableExit && CableStart)
            {
                Vector3 target = TryFindRearContact(out var rearHit) ? rearHit.point : CableStart.position - transform.forward * WinchLength;
                rearPoint = start + Vector3.ClampMagnitude(target - start, WinchLength);
            }
            if (!cablePath.FindBox(start, rearPoint, out var boxHit))
                return rearPoint;

            // A blocked cable stops 2 cm off the struck surface, along its normal.
            return boxHit.point + boxHit.normal * 0.02f;
        }

        /// <summary>
        /// The volume fades at 6 per unscaled second, so a loop reaches 0.52 in under 0.09 s. A
        /// source stops once it is silent, and a zero time scale mutes it.
        /// </summary>
        static void UpdateMotionAudio(AudioSource source, bool moving, float level)
        {
            if (!source) return;
            float targetVolume = moving && Time.timeScale > 0f ? level : 0f;
            source.volume = Mathf.MoveTowards(source.volume, targetVolume, 6f * Time.unscaledDeltaTime);
            if (targetVolume > 0f && !source.isPlaying) source.Play();
            else if (source.volume <= 0f && source.isPlaying) source.Stop();
        }
        static void StopMotionAudio(AudioSource source) { if (source) { source.Stop(); source.volume = 0f; } }

        /// <summary>
        /// Mirrors OnEnable, then drops the load and hides the whole cable so a disabled winch
        /// leaves nothing drawn or pulling.
        /// </summary>
        void OnDisable()
        {
            hookPressTime = null;
            if (equipmentModifier != null)
            {
                equipmentModifier.performed -= CancelSoloHook;
            }
            if (winchButton != null)
            {
                winchButton.performed -= BeginSoloHook;
                winchButton.canceled -= EndSoloHook;
            }
            spoolInput = 0f; uiSpoolInput = 0f;
            hydraulicDemand = 0f; winchMoving = false;
            StopMotionAudio(hydraulicAudio); StopMotionAudio(winchAudio);
            DetachLoad();
            if (cable) cable.enabled = false;
            cableTube?.Hide();
            if (cableHook) cableHook.enabled = false;
        }
        void OnDestroy()
        {
            // The tube is released only here, so a disabled winch keeps it for re-enabling.
            cableTube?.Release();
        }

        bool IsEquipmentModifierHeld()
        {
            // Without an action, the gamepad's select button acts as the modifier.
            if (equipmentModifier == null) return Gamepad.current?.selectButton.isPressed ?? false;
            return equipmentModifier.IsPressed();
        }

        /// <summary>Boom in x, rear lift in y, cable spool in z.</summary>
        Vector3 ReadInput()
        {
            var gamepad = Gamepad.current;
            // With the modifier held, the right stick's vertical axis drives the boom and its
            // horizontal axis the lift. Holding the winch button as well sends the vertical axis
            // to the spool only.
            if (IsEquipmentModifierHeld())
            {
                Vector2 stick = gamepad?.rightStick.ReadValue() ?? Vector2.zero;
                float vertical = stickVertical?.ReadValue<float>() ?? stick.y;
                bool winchHeld = winchButton != null ? winchButton.IsPressed() : gamepad?.startButton.isPressed ?? false;
                if (!winchHeld)
                    return new Vector3(vertical, stickHorizontal?.ReadValue<float>() ?? stick.x, 0f);
                return new Vector3(0f, 0f, vertical);
            }

            var keyboard = Keyboard.current;
            // Without actions, Home/End, Page Up/Page Down and Insert/Delete give the three axes.
            float boomInput = boomAction != null ? boomAction.ReadValue<float>() : Axis(keyboard?.homeKey.isPressed ?? false, keyboard?.endKey.isPressed ?? false);
            float liftInput = liftAction != null ? liftAction.ReadValue<float>() : Axis(keyboard?.pageUpKey.isPressed ?? false, keyboard?.pageDownKey.isPressed ?? false);
            float cableInput = cableAction != null ? cableAction.ReadValue<float>() : Axis(keyboard?.insertKey.isPressed ?? false, keyboard?.deleteKey.isPressed ?? false);
            // Update adds the lift input, so positive raw input lowers the shoes toward
            // UnderliftLimit.
            return new Vector3(boomInput, liftInput, cableInput);
        }

        /// <summary>
        /// Pressing both keys cancels out to zero.
        /// </summary>
        static float Axis(bool positive, bool negative) => (positive ? 1f : 0f) - (negative ? 1f : 0f);

        /// <summary>
        /// Turns the part about its parent so its rest local negative X axis points along the
        /// direction. Aiming the barrel along the base-to-boom pin line and the rod along its
        /// reverse keeps the two halves facing each other.
        /// </summary>
        static void AimAtPin(Transform part, Quaternion rest, Vector3 direction)
        {
            Vector3 localDirection = part.parent.InverseTransformDirection(direction);
            part.localRotation = Quaternion.FromToRotation(rest * Vector3.left, localDirection) * rest;
        }
    }
}
