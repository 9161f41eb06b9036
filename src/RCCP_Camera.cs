using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The player camera. This object is the rig that follows the player vehicle; its child pivot carries the rendered
    /// camera and takes the mode's base offset plus the collision shake. Modes: behind the vehicle (TPS), the hood camera
    /// (FPS), the wheel camera (WHEEL), high above (TOP), the cinematic rig (CINEMATIC) and the crash camera's shot (CRASH).
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_Camera : MonoBehaviour
    {
        /// <summary>
        /// Camera modes. The cycle of ChangeCamera() runs TPS, FPS, WHEEL, TOP, CINEMATIC; the other modes are set by the
        /// systems that own them.
        /// </summary>
        public enum CameraMode { TPS, FPS, WHEEL, TOP, CINEMATIC, CRASH, REPLAY, TRUCKTRAILER }

        /// <summary>
        /// Third-person styles: TPS1 turns with the vehicle's heading, TPS2 with its direction of travel.
        /// </summary>
        public enum TPSMode { TPS1, TPS2 }

        /// <summary>
        /// What the camera follows: the player vehicle and the vehicle's own camera mounts.
        /// </summary>
        [Serializable]
        public class CameraTarget
        {
            [Tooltip("The vehicle the camera follows. The camera takes the player vehicle of RCCP_SceneManager when it changes.")]
            public RCCP_CarController playerVehicle;

            private RCCP_CarController exteriorOwner;
            private RCCP_Exterior_Cameras exterior;

            /// <summary>
            /// The vehicle's hood camera, through its RCCP_Exterior_Cameras; null when it has none.
            /// </summary>
            public RCCP_HoodCamera HoodCamera => Exterior ? Exterior.HoodCamera : null;

            /// <summary>
            /// The vehicle's wheel camera, through its RCCP_Exterior_Cameras; null when it has none.
            /// </summary>
            public RCCP_WheelCamera WheelCamera => Exterior ? Exterior.WheelCamera : null;

            private RCCP_Exterior_Cameras Exterior
            {
                get
                {
                    // Looked up again when the vehicle changes or the component went away.
                    if (exteriorOwner != playerVehicle || exterior == null)
                    {
                        exteriorOwner = playerVehicle;
                        exterior = playerVehicle ? playerVehicle.GetComponentInChildren<RCCP_Exterior_Cameras>(true) : null;
                    }

                    return exterior;
                }
            }
        }

        [Tooltip("The vehicle the camera follows, and its camera mounts.")]
        public CameraTarget cameraTarget = new CameraTarget();

        [Tooltip("The rendered camera, a child of the pivot.")]
        public Camera actualCamera;

        [Tooltip("The child that carries the rendered camera. Its local position is the mode's base offset plus the collision shake. If this field is empty, the code creates a child named Pivot at start.")]
        public GameObject pivot;

        [Tooltip("The current mode. A mode written here takes effect on the next frame.")]
        public CameraMode cameraMode = CameraMode.TPS;

        [Tooltip("The third-person style: TPS1 turns with the vehicle's heading, TPS2 with its direction of travel.")]
        public TPSMode tPSMode = TPSMode.TPS1;

        [Tooltip("Includes FPS (the vehicle's hood camera) in the camera cycle.")]
        public bool useHoodCameraMode = true;

        [Tooltip("Includes WHEEL (the vehicle's wheel camera) in the camera cycle.")]
        public bool useWheelCameraMode = true;

        [Tooltip("Includes TOP in the camera cycle.")]
        public bool useTopCameraMode = true;

        [Tooltip("Includes CINEMATIC (the RCCP_CinematicCamera rig) in the camera cycle.")]
        public bool useCinematicCameraMode = true;

        [Tooltip("Lets RCCP_CrashCamera switch this camera to CRASH for a slow-motion shot of a hard impact.")]
        public bool useCrashCameraMode = true;

        [Header("TPS")]
        [Tooltip("Sets the distance behind the vehicle, in meters.")]
        [Min(0f)]
        public float tpsDistance = 6.5f;

        [Tooltip("Sets the height of the point the camera looks at, above the vehicle's origin, in meters.")]
        public float tpsHeight = 1.5f;

        [Tooltip("Sets how far the camera looks down at the vehicle, in degrees.")]
        public float tpsPitch = 10f;

        [Tooltip("Sets how fast the camera turns after the vehicle. Higher values follow more tightly.")]
        [Min(0f)]
        public float tpsRotationDamping = 3f;

        [Tooltip("Sets the FOV in TPS, in degrees.")]
        [Range(10f, 120f)]
        public float tpsFOV = 55f;

        [Header("FPS and WHEEL")]
        [Tooltip("Sets the FOV of the hood camera view, in degrees.")]
        [Range(10f, 120f)]
        public float hoodCameraFOV = 60f;

        [Tooltip("Sets the FOV of the wheel camera view, in degrees.")]
        [Range(10f, 120f)]
        public float wheelCameraFOV = 60f;

        [Header("TOP")]
        [Tooltip("Sets the distance from the vehicle along the view, in meters. The pivot backs off by this distance.")]
        [Min(0f)]
        public float topCameraDistance = 20f;

        [Tooltip("Sets how far the top camera looks down, in degrees.")]
        [Range(0f, 90f)]
        public float topCameraAngle = 45f;

        [Tooltip("Sets the FOV in TOP, in degrees.")]
        [Range(10f, 120f)]
        public float topCameraFOV = 40f;

        [Header("Collision")]
        [Tooltip("Shakes the pivot when the player vehicle hits something. If off, the pivot stays on the mode's base offset.")]
        public bool enableCollisionEffects = true;

        [Tooltip("Sets the speed loss in one hit, in m/s, that gives a full shake.")]
        [Min(0.1f)]
        public float fullShakeDeltaV = 10f;

        [Header("Orbit")]
        [Tooltip("Sets the degrees of orbit per pixel of a horizontal drag.")]
        public float orbitXSpeed = 0.25f;

        [Tooltip("Sets the degrees of orbit per pixel of a vertical drag.")]
        public float orbitYSpeed = 0.15f;

        /// <summary>
        /// Set while a drag holds the orbit; when released, the orbit eases back behind the vehicle.
        /// </summary>
        [NonSerialized] public bool orbitHolding;

        /// <summary>
        /// Counts the mode changes made through ChangeCamera.
        /// </summary>
        [NonSerialized] public int cameraSwitchCount;

        // The mode the camera state was last computed for.
        private CameraMode lastCameraMode;
        private bool initialized;

        // Held by the look-back key: TPS looks at the vehicle from the front.
        private bool lookBack;

        // The heading the rig has turned to, and the drag orbit on top of it.
        private float currentYaw, orbitX, orbitY;

        // The collision shake: a damped spring on the pivot's offset.
        private Vector3 shakeOffset, shakeVelocity;
        private const float ShakeFrequency = 14f, ShakeDamping = 0.35f, ShakeSpeed = 2f, ShakeLimit = 0.5f;

        private float targetFieldOfView = 60f;

        private void Awake()
        {
            if (!pivot)
            {
                pivot = new GameObject("Pivot");
                pivot.transform.SetParent(transform, false);
            }

            if (!actualCamera)
                actualCamera = GetComponentInChildren<Camera>(true);
        }

        private void OnEnable()
        {
            RCCP_SceneManager sceneManager = RCCP_SceneManager.Instance;
            sceneManager.activePlayerCamera = this;
            sceneManager.activeMainCamera = actualCamera;

            if (!cameraTarget.playerVehicle)
                cameraTarget.playerVehicle = sceneManager.activePlayerVehicle;

            RCCP_Events.OnVehicleChangedToVehicle += SetTarget;
            RCCP_Events.OnRCCPCollision += OnCollision;
            RCCP_InputManager.OnChangedCamera += ChangeCamera;
            RCCP_InputManager.OnLookBack += LookBack;
            initialized = false;
        }

        private void OnDisable()
        {
            RCCP_Events.OnVehicleChangedToVehicle -= SetTarget;
            RCCP_Events.OnRCCPCollision -= OnCollision;
            RCCP_InputManager.OnChangedCamera -= ChangeCamera;
            RCCP_InputManager.OnLookBack -= LookBack;
        }

        private void LookBack(bool state)
        {
            lookBack = state;
        }

        private void SetTarget(RCCP_CarController vehicle)
        {
            cameraTarget.playerVehicle = vehicle;
            ResetCamera();
        }

        /// <summary>
        /// Switches to the next mode of the cycle that the vehicle supports: TPS, FPS, WHEEL, TOP, CINEMATIC. Nothing
        /// happens while a replay plays.
        /// </summary>
        public void ChangeCamera()
        {
            // The replay's camera director owns the camera while a replay plays.
            if (RCCP_ReplayDirector.IsActive)
                return;

            CameraMode next = cameraMode;
            for (int i = 0; i < 5; i++)
            {
                next = (CameraMode)(((int)next + 1) % 5);
                if (Available(next))
                    break;
            }

            ChangeCamera(next);
        }

        /// <summary>
        /// Switches to the given mode and computes the camera state for it at once.
        /// </summary>
        public void ChangeCamera(CameraMode mode)
        {
            cameraMode = mode;
            cameraSwitchCount++;
            ResetCamera();
        }

        private bool Available(CameraMode mode)
        {
            switch (mode)
            {
                case CameraMode.FPS: return useHoodCameraMode && cameraTarget.HoodCamera;
                case CameraMode.WHEEL: return useWheelCameraMode && cameraTarget.WheelCamera;
                case CameraMode.TOP: return useTopCameraMode;
                case CameraMode.CINEMATIC: return useCinematicCameraMode;
                default: return true;
            }
        }

        /// <summary>
        /// Recomputes the camera state from cameraMode: clears the orbit and the shake, puts the pivot on the mode's base
        /// offset and the rig on the mode's pose without easing, and sets the mode's FOV.
        /// </summary>
        public void ResetCamera()
        {
            lastCameraMode = cameraMode;
            initialized = true;
            orbitX = orbitY = 0f;
            shakeOffset = shakeVelocity = Vector3.zero;

            if (pivot)
            {
                pivot.transform.localPosition = PivotBase;
                pivot.transform.localRotation = Quaternion.identity;
            }

            if (actualCamera)
                actualCamera.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

            if (cameraTarget.playerVehicle)
                currentYaw = Heading(cameraTarget.playerVehicle);

            UpdatePose(0f);

            if (actualCamera)
                actualCamera.fieldOfView = targetFieldOfView;
        }

        /// <summary>
        /// Starts a shake of the pivot; 1 is a full shake. Nothing happens while collision effects are off.
        /// </summary>
        public void TriggerCollisionShake(float strength)
        {
            if (!enableCollisionEffects)
                return;

            shakeVelocity += UnityEngine.Random.onUnitSphere * (Mathf.Clamp01(strength) * ShakeSpeed);
        }

        /// <summary>
        /// Follows the vehicle with the orbit turned to the angles (x: yaw, y: pitch, in degrees), as an activity opens;
        /// the orbit eases back behind the vehicle as usual.
        /// </summary>
        public void ApplyActivityOpeningOrbit(RCCP_CarController vehicle, Vector2 orbit)
        {
            SetTarget(vehicle);
            orbitX = orbit.x;
            orbitY = Mathf.Clamp(orbit.y, -tpsPitch, 80f - tpsPitch);
        }

        /// <summary>
        /// Orbits the TPS view by a pointer drag.
        /// </summary>
        public void OnDrag(PointerEventData data)
        {
            orbitX += data.delta.x * orbitXSpeed;
            orbitY = Mathf.Clamp(orbitY - data.delta.y * orbitYSpeed, -tpsPitch, 80f - tpsPitch);
        }

        private void OnCollision(RCCP_CarController vehicle, Collision collision)
        {
            if (vehicle != cameraTarget.playerVehicle || !vehicle.Rigid || vehicle.Rigid.mass <= 0f)
                return;

            TriggerCollisionShake(collision.impulse.magnitude / vehicle.Rigid.mass / fullShakeDeltaV);
        }

        private void LateUpdate()
        {
            // Photo mode holds the view where it was.
            if (RCCP_PhotoMode.IsActive)
                return;

            // A mode written straight into cameraMode takes effect here.
            if (!initialized || cameraMode != lastCameraMode)
                ResetCamera();

            float dt = Time.deltaTime;
            UpdatePose(dt);
            UpdateShake(dt);

            if (pivot)
                pivot.transform.localPosition = PivotBase + shakeOffset;

            if (actualCamera)
                actualCamera.fieldOfView = Mathf.Lerp(actualCamera.fieldOfView, targetFieldOfView, Mathf.Clamp01(dt * 5f));
        }

        /// <summary>
        /// The pivot's offset for the mode: TOP backs off along the view by topCameraDistance, the others sit on the rig.
        /// </summary>
        private Vector3 PivotBase => cameraMode == CameraMode.TOP ? new Vector3(0f, 0f, -topCameraDistance) : Vector3.zero;

        // Places the rig for the mode. A zero dt places it without easing.
        private void UpdatePose(float dt)
        {
            RCCP_CarController vehicle = cameraTarget.playerVehicle;

            switch (cameraMode)
            {
                case CameraMode.FPS:
                    targetFieldOfView = hoodCameraFOV;
                    RCCP_HoodCamera hood = cameraTarget.HoodCamera;
                    if (hood)
                        transform.SetPositionAndRotation(hood.transform.position, hood.transform.rotation);
                    break;

                case CameraMode.WHEEL:
                    targetFieldOfView = wheelCameraFOV;
                    RCCP_WheelCamera wheel = cameraTarget.WheelCamera;
                    if (wheel)
                        transform.SetPositionAndRotation(wheel.transform.position, wheel.transform.rotation);
                    break;

                case CameraMode.TOP:
                    targetFieldOfView = topCameraFOV;
                    if (!vehicle)
                        break;
                    Follow(vehicle, dt);
                    transform.SetPositionAndRotation(vehicle.transform.position, Quaternion.Euler(topCameraAngle, currentYaw, 0f));
                    break;

                case CameraMode.CINEMATIC:
                    RCCP_CinematicCamera cinematic = RCCP_CinematicCamera.Instance;
                    targetFieldOfView = cinematic.targetFOV;
                    if (cinematic.pivot)
                        transform.SetPositionAndRotation(cinematic.pivot.transform.position, cinematic.pivot.transform.rotation);
                    break;

                case CameraMode.CRASH:
                    CrashShot();
                    break;

                case CameraMode.REPLAY:
                    // The replay's camera rig places the camera and sets its field of view.
                    if (actualCamera)
                        targetFieldOfView = actualCamera.fieldOfView;
                    break;

                default:
                    targetFieldOfView = tpsFOV;
                    if (!vehicle)
                        break;
                    Follow(vehicle, dt);
                    if (!orbitHolding && dt > 0f)
                    {
                        orbitX = Mathf.Lerp(orbitX, 0f, dt * 2f);
                        orbitY = Mathf.Lerp(orbitY, 0f, dt * 2f);
                    }
                    Quaternion rotation = Quaternion.Euler(tpsPitch + orbitY, currentYaw + orbitX + (lookBack ? 180f : 0f), 0f);
                    Vector3 focus = vehicle.transform.position + Vector3.up * tpsHeight;
                    transform.SetPositionAndRotation(focus - rotation * Vector3.forward * tpsDistance, rotation);
                    break;
            }
        }

        /// <summary>
        /// Places the rig on the crash camera's shot: the crash camera places its own transform on the shot and turns it
        /// toward the impact each frame.
        /// </summary>
        void CrashShot()
        {
            RCCP_CrashCamera crashCamera = RCCP_CrashCamera.Instance;
            targetFieldOfView = crashCamera.crashFOV;
            transform.SetPositionAndRotation(crashCamera.transform.position, crashCamera.transform.rotation);
        }

        // Turns the rig's heading toward the vehicle's; at a zero dt it snaps.
        private void Follow(RCCP_CarController vehicle, float dt)
        {
            float heading = Heading(vehicle);
            currentYaw = dt > 0f ? Mathf.LerpAngle(currentYaw, heading, Mathf.Clamp01(tpsRotationDamping * dt)) : heading;
        }

        // TPS2 follows the direction of travel once the vehicle moves; everything else the vehicle's heading.
        private float Heading(RCCP_CarController vehicle)
        {
            if (tPSMode == TPSMode.TPS2 && vehicle.Rigid)
            {
                Vector3 velocity = Vector3.ProjectOnPlane(vehicle.Rigid.linearVelocity, Vector3.up);
                if (velocity.sqrMagnitude > 1f)
                    return Quaternion.LookRotation(velocity).eulerAngles.y;
            }

            return vehicle.transform.eulerAngles.y;
        }

        // A damped spring pulls the shake offset back to zero; off, it is zero.
        private void UpdateShake(float dt)
        {
            if (!enableCollisionEffects)
            {
                shakeOffset = shakeVelocity = Vector3.zero;
                return;
            }

            if (dt <= 0f)
                return;

            Vector3 acceleration = -ShakeFrequency * ShakeFrequency * shakeOffset - 2f * ShakeDamping * ShakeFrequency * shakeVelocity;
            shakeVelocity += acceleration * dt;
            shakeOffset = Vector3.ClampMagnitude(shakeOffset + shakeVelocity * dt, ShakeLimit);
        }
    }
}
