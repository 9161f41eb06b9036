/*
 * Runs an ordered boarding route for one vehicle: each physics step it checks the vehicle's
 * Rigidbody against the current stop and moves through the phases Approach, AlignForward,
 * StopVehicle and Boarding. While the vehicle is boarding, driving input is frozen and dwell time
 * builds up. When both the dwell time and an optional presentation callback are done, the stop is
 * counted and the next one begins. At the same time a comfort score is lowered whenever smoothed
 * longitudinal acceleration or braking goes past its limit. The saved vehicle control state is
 * shared by FixedUpdate, ResetRoute and OnDisable, so whichever of them ends boarding hands
 * control back.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace QualeVo.DrivingSandbox.MinibusRoute
{
    /// <summary>
    /// Route, boarding and comfort rules for a minibus or bus. It uses the vehicle's existing Rigidbody
    /// and freezes normal driving input only while passengers are boarding.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Minibus Route/Minibus Route Challenge")]
    public sealed class MinibusRouteChallenge : MonoBehaviour
    {
        [Header("Vehicle")]
        [SerializeField, Tooltip("The RCCP vehicle that serves the route.")]
        private RCCP_CarController vehicle;
        [SerializeField, Tooltip("Optional retry pose. Without a marker, Retry uses the vehicle assignment pose.")]
        private Transform retryPoint;

        [Header("Route")]
        [SerializeField, Tooltip("Boarding bays in route order. Assign each bay once.")]
        private MinibusRouteStop[] stops = Array.Empty<MinibusRouteStop>();

        [Header("Rules")]
        [SerializeField, Tooltip("Width and length in meters, centered on the vehicle Rigidbody origin.")]
        private Vector2 vehicleFootprint = new Vector2(2.05f, 5.20f);
        /// <summary>
        /// A stop's positive DwellOverride replaces this value, and a presentation duration can
        /// only make it longer; see DwellDuration.
        /// </summary>
        [SerializeField, Min(0.02f), Tooltip("Continuous time in seconds to board passengers.")]
        private float dwellDuration = 2f;
        /// <summary>
        /// Compared with the full velocity magnitude converted to km/h, not with the longitudinal
        /// speed.
        /// </summary>
        [SerializeField, Min(0.01f), Tooltip("Maximum vehicle speed in km/h while boarding.")]
        private float stopSpeedTolerance = 1f;
        [SerializeField, Range(1f, 45f), Tooltip("Maximum heading error from the bay's forward direction in degrees.")]
        private float headingTolerance = 12f;

        [Header("Comfort")]
        [SerializeField, Min(0.01f), Tooltip("Comfort limit for acceleration in meters per second squared.")]
        private float comfortableAcceleration = 1.5f;
        [SerializeField, Min(0.01f), Tooltip("Comfort limit for braking in meters per second squared.")]
        private float comfortableBraking = 1.8f;

        [Header("Events")]
        [SerializeField, Tooltip("Called once per route, after results are available.")]
        private UnityEvent onRouteCompleted = new UnityEvent();

        /// <summary>
        /// The start pose is captured in Awake and whenever Vehicle changes; Retry falls back to it
        /// when no retryPoint is set.
        /// </summary>
        private Vector3 startPosition;
        private Quaternion startRotation;
        private Vector3 previousPosition;
        /// <summary>
        /// Absolute longitudinal speed from the previous step, used for the finite-difference
        /// acceleration.
        /// </summary>
        private float previousSpeed;
        /// <summary>
        /// When false, the next SampleComfort only records a baseline and applies no penalty.
        /// </summary>
        private bool hasMotionSample;
        /// <summary>
        /// Cached by ResetRoute; FixedUpdate reads the cached value and does not check the stops
        /// array again.
        /// </summary>
        private bool validRoute;
        private bool vehicleChecked;
        /// <summary>
        /// Non-null only while this component holds the vehicle's control frozen;
        /// controlBeforeBoarding holds that vehicle's canControl value from just before the freeze.
        /// </summary>
        private RCCP_CarController boardingVehicle;
        private bool controlBeforeBoarding;

        /// <summary>Vehicle controlled by this route.</summary>
        public RCCP_CarController Vehicle
        {
            get => vehicle;
            set
            {
                // Assigning the same vehicle again leaves progress intact.
                if (vehicle == value) return;
                vehicle = value;
                // ResetRoute's restore acts on boardingVehicle, which still points to the previous
                // vehicle, so a vehicle swapped out during boarding gets its control back.
                CaptureStartPose();
                ResetRoute();
            }
        }

        /// <summary>Current route phase.</summary>
        public MinibusRouteState State { get; private set; }
        /// <summary>Number of configured ordered bays.</summary>
        public int StopCount => stops.Length;
        /// <summary>Stops completed so far.</summary>
        public int StopsServed { get; private set; }
        /// <summary>Passengers boarded so far.</summary>
        public int PassengersBoarded { get; private set; }
        /// <summary>Bay the driver is working on, or null when the route is complete.</summary>
        public MinibusRouteStop CurrentStop => StopsServed < StopCount ? stops[StopsServed] : null;
        /// <summary>Continuous stopped time in the current bay.</summary>
        public float DwellSeconds { get; private set; }
        /// <summary>Effective boarding time for the current bay.</summary>
        public float DwellDuration
        {
            get
            {
                var stop = CurrentStop;
                // Example: with no override and a route value of 2 s, configured is 2; with an
                // override of 3 and a presentation of 4.5, the result is 4.5.
                var configured = stop && stop.DwellOverride > 0f ? stop.DwellOverride : dwellDuration;
                // A null callback or no current stop adds no extra time.
                var presentation = stop ? BoardingPresentationDuration?.Invoke(stop) ?? 0f : 0f;
                return Mathf.Max(0.02f, Mathf.Max(configured, presentation));
            }
        }
        /// <summary>Current comfort score from 0 to 100.</summary>
        public float ComfortScore { get; private set; } = 100f;
        /// <summary>Filtered longitudinal acceleration in meters per second squared.</summary>
        public float FilteredAcceleration { get; private set; }
        /// <summary>True when every route stop has been served.</summary>
        public bool IsComplete => State == MinibusRouteState.Complete;
        /// <summary>Called once following route completion. Retry re-arms the event.</summary>
        public UnityEvent OnRouteCompleted => onRouteCompleted;

        internal MinibusRouteStop GetStop(int index) => stops[index];
        /// <summary>
        /// These hooks let another component lengthen boarding and hold a stop after the dwell is
        /// full; a null hook blocks nothing.
        /// </summary>
        internal Func<MinibusRouteStop, float> BoardingPresentationDuration { get; set; }
        internal Func<MinibusRouteStop, bool> BoardingPresentationComplete { get; set; }

        private Vector2 Footprint => new Vector2(
            Mathf.Max(0.01f, vehicleFootprint.x),
            Mathf.Max(0.01f, vehicleFootprint.y));

        private void Awake()
        {
            // The pose is captured before the reset, and the vehicle warning waits until the first
            // FixedUpdate so a vehicle assigned in code after spawning is not reported as missing.
            CaptureStartPose();
            ResetRoute();
            WarnAboutSetup();
        }

        // Setup problems stop the route later without explanation. Say what to fix while the scene loads.
        private void WarnAboutSetup()
        {
            var prefix = "Minibus Route Challenge on '" + name + "': ";
            if (stops.Length == 0) Debug.LogWarning(prefix + "Stops is empty. Add each Minibus Route Stop in route order.", this);

            for (var i = 0; i < stops.Length; i++)
            {
                var stop = stops[i];
                if (!stop)
                {
                    Debug.LogWarning(prefix + $"Stops element {i} is empty. Assign a Minibus Route Stop or remove the element.", this);
                    continue;
                }
                // IndexOf returns the first match, so a smaller index means this is a repeat; each
                // extra copy is reported once, and its size check is skipped.
                if (System.Array.IndexOf(stops, stop) < i)
                {
                    Debug.LogWarning(prefix + "Stops lists '" + stop.name + "' more than once. Assign each stop once.", this);
                    continue;
                }
                // Tests a vehicle centred on the bay and aligned with it, which is the best
                // possible fit.
                if (!stop.Contains(stop.transform.position, stop.transform.rotation, Footprint))
                    Debug.LogWarning(prefix + $"stop '{stop.StopName}' is smaller than Vehicle Footprint ({Footprint.x:0.##} x {Footprint.y:0.##} m). "
                        + "Increase Size X and Z on the stop, or set Vehicle Footprint to the vehicle width and length.", stop);
            }
        }

        private void WarnAboutVehicle()
        {
            vehicleChecked = true;
            var prefix = "Minibus Route Challenge on '" + name + "': ";
            if (!vehicle)
            {
                Debug.LogWarning(prefix + "Vehicle is not assigned. Drag the RCCP vehicle from the Hierarchy, or set the "
                    + "Vehicle property after you spawn it.", this);
                return;
            }
            if (!IsSceneVehicle)
                Debug.LogWarning(prefix + "Vehicle refers to a prefab asset. Drag the vehicle from the Hierarchy.", this);
        }

        /// <summary>
        /// Prefab assets have no valid scene.
        /// </summary>
        private bool IsSceneVehicle => vehicle && vehicle.gameObject.scene.IsValid();

        private void OnDisable()
        {
            // Disabling mid-boarding gives control back; clearing motion gives the comfort
            // sampling a fresh baseline after re-enable.
            RestoreVehicleControl();
            ClearMotion();
        }

        /// <summary>Clears route progress and gives back any control frozen during boarding.</summary>
        public void ResetRoute()
        {
            RestoreVehicleControl();
            StopsServed = 0;
            PassengersBoarded = 0;
            ComfortScore = 100f;
            ClearMotion();
            validRoute = HasDistinctStops();
            // FixedUpdate overwrites State every step, so this is only the value seen before the
            // next physics step.
            State = validRoute && vehicle && vehicle.Rigid ? MinibusRouteState.Approach : MinibusRouteState.Unavailable;
        }

        /// <summary>Moves and stops the vehicle at the assigned or optional retry pose, then clears all task results.</summary>
        public void Retry()
        {
            // Does nothing outside play mode, during a replay, or for a prefab vehicle or one
            // without a Rigid.
            if (!Application.isPlaying || RCCP.IsReplayActive || !IsSceneVehicle || !vehicle.Rigid) return;
            var position = retryPoint ? retryPoint.position : startPosition;
            var rotation = retryPoint ? retryPoint.rotation : startRotation;
            RCCP.Transport(vehicle, position, rotation, true);
            ResetRoute();
        }

        private void FixedUpdate()
        {
            if (!vehicleChecked) WarnAboutVehicle();
            // Complete holds until ResetRoute or Retry runs.
            if (IsComplete) return;
            var stop = CurrentStop;
            if (!validRoute || !vehicle || !vehicle.isActiveAndEnabled || !vehicle.Rigid || !stop || !stop.isActiveAndEnabled)
            {
                State = MinibusRouteState.Unavailable;
                // During a replay, control is left as it is.
                if (!RCCP.IsReplayActive) RestoreVehicleControl();
                ClearMotion();
                return;
            }
            // A replay pauses progress and comfort sampling without losing stops already served.
            if (RCCP.IsReplayActive)
            {
                State = MinibusRouteState.Approach;
                ClearMotion();
                return;
            }

            var body = vehicle.Rigid;
            var dt = Time.fixedDeltaTime;
            var velocity = body.linearVelocity;
            var forward = body.rotation * Vector3.forward;
            var flatForward = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
            // The absolute value means reversing at 2 m/s counts as 2; this speed feeds only the
            // comfort score.
            var longitudinalSpeed = Mathf.Abs(Vector3.Dot(velocity, flatForward));
            SampleComfort(body.position, velocity.magnitude, longitudinalSpeed, dt);

            // Example: 0.25 m/s × 3.6 = 0.9 km/h, which boards under the default 1 km/h tolerance.
            State = GetBoardingState(stop, body, forward, velocity.magnitude * 3.6f);
            if (State != MinibusRouteState.Boarding)
            {
                RestoreVehicleControl();
                // Any step outside Boarding resets the dwell, so boarding must be one
                // uninterrupted stop.
                DwellSeconds = 0f;
                return;
            }

            // Control is captured only on the first boarding step for this vehicle, so later steps
            // do not save the already frozen false.
            if (boardingVehicle != vehicle)
            {
                RestoreVehicleControl();
                boardingVehicle = vehicle;
                controlBeforeBoarding = vehicle.canControl;
            }
            vehicle.SetCanControl(false);
            var dwell = DwellDuration;
            // Example: dt 0.02 and a dwell of 2 s need 100 steps; the clamp keeps the HUD at the
            // full value while the presentation callback is still pending.
            DwellSeconds = Mathf.Min(DwellSeconds + dt, dwell);
            // The small margin absorbs rounding error, since 100 additions of 0.02 can land just
            // under 2.
            if (DwellSeconds + 0.0001f < dwell || BoardingPresentationComplete?.Invoke(stop) == false) return;

            DwellSeconds = 0f;
            PassengersBoarded += stop.Passengers;
            StopsServed++;
            // The route is complete only when the served count reaches the stop count.
            State = StopsServed == StopCount ? MinibusRouteState.Complete : MinibusRouteState.Approach;
            RestoreVehicleControl();
            // Fires once, because the IsComplete early return stops further steps until a reset.
            if (IsComplete) onRouteCompleted.Invoke();
        }

        private MinibusRouteState GetBoardingState(MinibusRouteStop stop, Rigidbody body, Vector3 forward, float speedKph)
        {
            // The checks run in the order position, then alignment, then speed, so the state shows
            // the first unmet condition.
            if (!stop.Contains(body.position, body.rotation, Footprint)) return MinibusRouteState.Approach;
            // An up-vector dot product below 0.8 means the vehicle is tilted more than about 36.9°
            // from the bay's up.
            if (Vector3.Angle(forward, stop.transform.forward) > headingTolerance
                || Vector3.Dot(body.rotation * Vector3.up, stop.transform.up) < 0.8f)
                return MinibusRouteState.AlignForward;
            return speedKph <= stopSpeedTolerance
                ? MinibusRouteState.Boarding
                : MinibusRouteState.StopVehicle;
        }

        private void SampleComfort(Vector3 position, float speed, float longitudinalSpeed, float dt)
        {
            // A move longer than max(0.5 m, twice the expected travel) is treated as a teleport
            // and drops the baseline; at 10 m/s and dt 0.02 the limit is 0.5 m.
            if (hasMotionSample && Vector3.Distance(position, previousPosition) > Mathf.Max(0.5f, speed * dt * 2f)) ClearMotion();
            if (hasMotionSample)
            {
                var acceleration = (longitudinalSpeed - previousSpeed) / dt;
                // Exponential smoothing with a 0.35 s time constant; at dt 0.02 each step moves
                // about 5.6% toward the raw value.
                FilteredAcceleration += (acceleration - FilteredAcceleration) * (1f - Mathf.Exp(-dt / 0.35f));
                // Example: filtered +2.5 against a 1.5 limit gives an excess of 1.0, which costs 7
                // points per second, or 0.14 per 0.02 step; −2.3 against 1.8 gives 0.5.
                var excessLimit = Mathf.Max(FilteredAcceleration - comfortableAcceleration,
                                            -FilteredAcceleration - comfortableBraking);
                // The score only falls, never below 0, and goes back to 100 only in ResetRoute.
                ComfortScore = Mathf.Max(0f, ComfortScore - Mathf.Max(0f, excessLimit) * dt * 7f);
            }
            previousPosition = position;
            previousSpeed = longitudinalSpeed;
            hasMotionSample = true;
        }

        private void ClearMotion()
        {
            hasMotionSample = false;
            FilteredAcceleration = 0f;
            // Every motion reset also restarts the boarding dwell.
            DwellSeconds = 0f;
        }

        private void RestoreVehicleControl()
        {
            // Unity's null check skips a destroyed vehicle.
            if (boardingVehicle) boardingVehicle.SetCanControl(controlBeforeBoarding);
            boardingVehicle = null;
        }

        private void CaptureStartPose()
        {
            if (!vehicle) return;
            startPosition = vehicle.transform.position;
            startRotation = vehicle.transform.rotation;
        }

        private bool HasDistinctStops()
        {
            for (var i = 0; i < stops.Length; i++)
            {
                // A null element, a duplicate, or an empty array makes the route invalid.
                if (!stops[i]) return false;
                for (var j = 0; j < i; j++) if (stops[j] == stops[i]) return false;
            }
            return stops.Length > 0;
        }
    }
}
