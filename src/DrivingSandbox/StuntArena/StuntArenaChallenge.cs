/*
 * Scores a timed run in which an RCCP vehicle must jump off and land on every listed StuntRamp
 * once. Each physics step, FixedUpdate reads the vehicle's live wheel contacts. A grounded wheel
 * in an unscored ramp's takeoff zone arms that ramp. The first step with no contact turns the
 * armed ramp into the active jump and starts the air timer, and the next contact ends the jump in
 * FinishJump, which asks the ramp to grade the landing and adds points. Teleports, disabled parts,
 * replays and over-long flights cancel a jump through InterruptAttempt, and only a ramp list that
 * ResetRun validated lets scoring happen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace QualeVo.DrivingSandbox.StuntArena
{
    /// <summary>
    /// Owns one timed corridor run across required ramps. Each ramp scores once; targets add bonus points.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(100)]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Stunt Arena/Stunt Arena Challenge")]
    public sealed class StuntArenaChallenge : MonoBehaviour
    {
        /// <summary>
        /// Runtime changes should go through the Vehicle property so the start pose and run reset.
        /// The field itself is only checked in OnEnable and on the first FixedUpdate.
        /// </summary>
        [Header("Vehicle")]
        [SerializeField]
        [Tooltip("The RCCP vehicle to score.")]
        private RCCP_CarController vehicle;

        /// <summary>
        /// Read in world space when Retry runs, so moving this transform later changes where Retry
        /// places the vehicle.
        /// </summary>
        [SerializeField]
        [Tooltip("The vehicle pose for Retry. If empty, use the assigned vehicle's start pose.")]
        private Transform retryPose;

        /// <summary>
        /// Order only matters to FindTakeoff, which picks the first unscored ramp whose takeoff
        /// zone a wheel touches. ValidateRamps rejects an empty list, null entries, ramps reporting
        /// a SetupProblem and repeated entries.
        /// </summary>
        [Header("Course")]
        [SerializeField]
        [Tooltip("The ramps required to complete the arena. Use each ramp once.")]
        private StuntRamp[] ramps = new StuntRamp[0];

        /// <summary>
        /// Jumps whose summed fixed steps stay below this end as TooShort instead of scoring.
        /// </summary>
        [Header("Rules")]
        [SerializeField]
        [Min(0.02f)]
        [Tooltip("The minimum continuous time in seconds with all live RCCP wheels clear of the ground.")]
        private float minimumAirTime = 0.25f;

        /// <summary>
        /// Once CurrentAirTime exceeds this, or minimumAirTime if that is larger, FixedUpdate
        /// interrupts the jump, so the later landing is never judged and LastResult stays
        /// Interrupted.
        /// </summary>
        [SerializeField]
        [Min(0.25f)]
        [Tooltip("The maximum time in seconds between takeoff and the first wheel contact.")]
        private float maximumAirTime = 3f;

        /// <summary>
        /// Fired from FinishJump on the step the last ramp scores. FixedUpdate stops sampling while
        /// IsComplete holds, so it cannot fire again until ResetRun empties the scored set.
        /// </summary>
        [Header("Events")]
        [SerializeField]
        [Tooltip("Invoked once per run after the vehicle scores on every ramp.")]
        private UnityEvent onArenaCompleted = new UnityEvent();

        /// <summary>
        /// Ramps landed this run; the set makes LandingsCompleted count distinct ramps and lets
        /// FindTakeoff skip scored ones.
        /// </summary>
        private readonly HashSet<StuntRamp> scoredRamps = new HashSet<StuntRamp>();

        /// <summary>
        /// Ramp whose takeoff zone a wheel touched on the latest grounded step. It is rewritten on
        /// every grounded step, often to null, and promoted to ActiveRamp on the first step without
        /// contact.
        /// </summary>
        private StuntRamp armedRamp;
        /// <summary>
        /// Rigidbody pose captured in OnEnable or when Vehicle changes; Retry falls back to it when
        /// retryPose is empty.
        /// </summary>
        private Pose startPose;
        /// <summary>
        /// Rigidbody position from the previous sampled step, the baseline for the teleport check.
        /// </summary>
        private Vector3 previousPosition;
        /// <summary>
        /// Cleared when the vehicle is unusable, the component is disabled or the run resets, so
        /// the next step has no baseline and only records one.
        /// </summary>
        private bool sampled;
        /// <summary>
        /// Set only by ResetRun from ValidateRamps, so edits to the ramps array at runtime take
        /// effect on the next ResetRun.
        /// </summary>
        private bool configured;
        /// <summary>
        /// Delays the empty-vehicle warning to the first physics step, so a Vehicle assigned after
        /// OnEnable but before that step logs nothing.
        /// </summary>
        private bool vehicleChecked;
        /// <summary>
        /// Last message logged by RampProblem, so repeated ResetRun calls with the same setup fault
        /// warn once; a passing validation clears it so the fault warns again if it returns.
        /// </summary>
        private string loggedRampProblem;

        /// <summary>The RCCP vehicle being scored.</summary>
        public RCCP_CarController Vehicle
        {
            get { return vehicle; }
            // Assigning the same reference does nothing. Any other value, including null, restarts
            // the run, and a new start pose is captured only when the new vehicle has a Rigid.
            set
            {
                if (vehicle == value)
                {
                    return;
                }

                vehicle = value;
                CheckVehicle(false);
                CaptureStartPose();
                ResetRun();
            }
        }

        /// <summary>Points scored in the current run.</summary>
        public int Score { get; private set; }

        /// <summary>Number of required ramps.</summary>
        public int RampCount { get { return ramps.Length; } }

        /// <summary>Number of required ramps landed during the current run.</summary>
        public int LandingsCompleted { get { return scoredRamps.Count; } }

        /// <summary>Whether every required ramp scored.</summary>
        public bool IsComplete { get { return configured && LandingsCompleted == RampCount; } }

        /// <summary>Whether the arena is configured and has a vehicle.</summary>
        public bool IsConfigured { get { return configured && vehicle; } }

        /// <summary>Ramp being jumped, or null when no jump is in progress.</summary>
        public StuntRamp ActiveRamp { get; private set; }

        /// <summary>Current airborne time in seconds.</summary>
        public float CurrentAirTime { get; private set; }

        /// <summary>Airborne time of the most recent jump in seconds.</summary>
        public float LastAirTime { get; private set; }

        /// <summary>Landing accuracy of the most recent scored jump, 0 to 1.</summary>
        public float LastLandingAccuracy { get; private set; }

        /// <summary>Points awarded by the most recent jump.</summary>
        public int LastPoints { get; private set; }

        /// <summary>World position of the most recent scored landing.</summary>
        public Vector3 LastLandingPosition { get; private set; }

        /// <summary>Bonus points awarded by the most recent scored landing.</summary>
        public int LastTargetBonus { get; private set; }

        /// <summary>Bonus points available on the ramp used by the most recent scored landing.</summary>
        public int LastTargetPointsAvailable { get; private set; }

        /// <summary>Latest jump result.</summary>
        public StuntLandingResult LastResult { get; private set; }

        /// <summary>Invoked once per run after the vehicle scores on every ramp.</summary>
        public UnityEvent OnArenaCompleted { get { return onArenaCompleted; } }

        /// <summary>Whether the ramp has scored during the current run.</summary>
        public bool HasScored(StuntRamp ramp)
        {
            return scoredRamps.Contains(ramp);
        }

        /// <summary>
        /// Enabling starts a fresh run from the vehicle's current pose, without the empty-vehicle
        /// warning, which the first FixedUpdate issues.
        /// </summary>
        private void OnEnable()
        {
            CheckVehicle(false);
            CaptureStartPose();
            ResetRun();
        }

        /// <summary>
        /// Drops any jump without recording Interrupted and forgets the position baseline; OnEnable
        /// later resets the whole run.
        /// </summary>
        private void OnDisable()
        {
            ClearAttempt();
            sampled = false;
        }

        /// <summary>Restart the arena score and ramps without moving the vehicle.</summary>
        public void ResetRun()
        {
            // The attempt and metrics are cleared before validation, so even a failed
            // ValidateRamps leaves a zeroed run. The vehicle is not moved and the start pose is
            // kept.
            ClearAttempt();
            scoredRamps.Clear();
            Score = 0;
            LastAirTime = 0f;
            ClearLandingMetrics();
            LastResult = StuntLandingResult.None;
            sampled = false;
            configured = ValidateRamps();
        }

        /// <summary>Reset the score and move the assigned vehicle to its captured or configured retry pose.</summary>
        public void Retry()
        {
            // Ignored while an RCCP replay plays, so neither the score nor the vehicle changes
            // then.
            if (RCCP.IsReplayActive)
            {
                return;
            }

            // The score resets even when the checks below stop the vehicle from being moved.
            ResetRun();

            // A prefab asset or a vehicle without a Rigidbody is left where it is; only scene
            // instances are transported.
            if (!vehicle || !vehicle.gameObject.scene.IsValid() || !vehicle.Rigid)
            {
                return;
            }

            // An assigned retryPose wins over the captured start pose.
            Pose pose = retryPose ? new Pose(retryPose.position, retryPose.rotation) : startPose;
            RCCP.Transport(vehicle, pose.position, pose.rotation, true);
        }

        private void CaptureStartPose()
        {
            // Uses the Rigidbody pose rather than the transform; with no vehicle or Rigid the
            // previous startPose is kept.
            if (vehicle && vehicle.Rigid)
            {
                startPose = new Pose(vehicle.Rigid.position, vehicle.Rigid.rotation);
            }
        }

        private void FixedUpdate()
        {
            // Runs once per component lifetime, so an empty vehicle is warned about at most once
            // from here.
            if (!vehicleChecked)
            {
                vehicleChecked = true;
                if (!vehicle)
                {
                    CheckVehicle(true);
                }
            }

            // Nothing is sampled while the ramp list is invalid or the run is complete; ResetRun
            // clears both states and the baseline.
            if (!configured || IsComplete)
            {
                return;
            }

            // When the vehicle cannot be read or a replay drives it, the jump is dropped and the
            // baseline forgotten, so the first usable step cannot compare against a stale
            // position.
            if (!vehicle || !vehicle.isActiveAndEnabled || !vehicle.Rigid || RCCP.IsReplayActive)
            {
                InterruptAttempt();
                sampled = false;
                return;
            }

            // A ramp disabled or destroyed mid-air cancels the jump before wheels are read.
            if (CurrentAirTime > 0f && (!ActiveRamp || !ActiveRamp.isActiveAndEnabled))
            {
                InterruptAttempt();
            }

            Rigidbody rigidbody = vehicle.Rigid;
            Vector3 position = rigidbody.position;
            Vector3 velocity = rigidbody.linearVelocity;
            float dt = Time.fixedDeltaTime;
            // Allows 2 m plus twice the distance one step at the current speed covers. At 20 m/s
            // with a 0.02 s step the limit is 2 + 0.8 = 2.8 m, and any larger move in one step
            // counts as a teleport.
            float discontinuityLimit = 2f + 2f * velocity.magnitude * dt;
            // With no baseline, this also interrupts any jump in progress.
            if (!sampled || (position - previousPosition).sqrMagnitude > discontinuityLimit * discontinuityLimit)
            {
                InterruptAttempt();
            }

            // The baseline updates even after an interruption, so the next step compares against
            // this one.
            previousPosition = position;
            sampled = true;

            bool hasWheel = false;
            bool hasContact = false;
            bool rejectedLanding = false;
            StuntRamp takeoff = null;

            // Vehicle forward from the rigidbody rotation, passed to ramps to require facing along
            // the ramp.
            Vector3 heading = rigidbody.rotation * Vector3.forward;
            // Only live, enabled wheels count. During a jump, any contact that is not the pad's
            // upward face marks the landing as rejected. On the ground, the first wheel matching
            // an unscored ramp's takeoff zone picks the ramp, and later wheels skip the search.
            foreach (RCCP_WheelCollider wheel in vehicle.AllWheelColliders)
            {
                if (!wheel || !wheel.isActiveAndEnabled || !wheel.IsLive)
                {
                    continue;
                }

                hasWheel = true;
                if (!wheel.GetGroundHit(out WheelHit hit))
                {
                    continue;
                }

                hasContact = true;
                if (ActiveRamp)
                {
                    rejectedLanding |= !ActiveRamp.MatchesLanding(hit);
                }
                else if (!takeoff)
                {
                    takeoff = FindTakeoff(hit, velocity, heading);
                }
            }

            // Without usable wheels the vehicle can neither take off nor land, so any jump is
            // dropped.
            if (!hasWheel)
            {
                InterruptAttempt();
                return;
            }

            // A single touching wheel ends the flight. The armed ramp is refreshed from this step,
            // null when no wheel is in a takeoff zone, so the vehicle must leave the ground
            // straight from a zone for its ramp to arm.
            if (hasContact)
            {
                armedRamp = takeoff;
                if (ActiveRamp)
                {
                    FinishJump(position, rigidbody.rotation, rejectedLanding);
                }

                return;
            }

            // Only the first step with all wheels clear turns the armed ramp into the jump; later
            // airborne steps keep the active one.
            if (!ActiveRamp)
            {
                ActiveRamp = armedRamp;
            }

            // Clearing the armed ramp means a flight that starts unarmed never becomes a jump,
            // however long it lasts.
            armedRamp = null;
            if (!ActiveRamp)
            {
                return;
            }

            // Air time is the sum of fixed steps: 13 steps of 0.02 s give 0.26 s, enough for the
            // default 0.25 s minimum.
            CurrentAirTime += dt;
            if (CurrentAirTime > Mathf.Max(minimumAirTime, maximumAirTime))
            {
                InterruptAttempt();
            }
        }

        /// <summary>
        /// Returns the first entry in list order that is present, unscored and accepts the hit, or
        /// null, so scored ramps cannot be armed again this run.
        /// </summary>
        private StuntRamp FindTakeoff(WheelHit hit, Vector3 velocity, Vector3 heading)
        {
            foreach (StuntRamp ramp in ramps)
            {
                if (ramp && !scoredRamps.Contains(ramp) && ramp.MatchesTakeoff(hit, velocity, heading))
                {
                    return ramp;
                }
            }

            return null;
        }

        /// <summary>
        /// The attempt is cleared first, so every outcome ends the jump and another landing needs a
        /// new takeoff. Checks run as too short, off the pad, bad alignment, then scoring, and the
        /// first failure sets LastResult and returns.
        /// </summary>
        private void FinishJump(Vector3 position, Quaternion rotation, bool onOtherSurface)
        {
            StuntRamp ramp = ActiveRamp;
            LastAirTime = CurrentAirTime;
            ClearLandingMetrics();
            ClearAttempt();

            // The 0.00001 s tolerance lets a summed air time that lands just under minimumAirTime
            // through rounding still count.
            if (LastAirTime + 0.00001f < minimumAirTime)
            {
                LastResult = StuntLandingResult.TooShort;
                return;
            }

            // onOtherSurface is set when any wheel touched something other than the pad's upper
            // face this step; the vehicle position must also fall inside the pad's horizontal
            // bounds.
            if (onOtherSurface || !ramp.isActiveAndEnabled || !ramp.TryGetLandingPrecision(position, out float horizontalPrecision))
            {
                LastResult = StuntLandingResult.MissedPad;
                return;
            }

            if (!ramp.TryGetAlignmentPrecision(rotation, out float alignmentPrecision))
            {
                LastResult = StuntLandingResult.BadAlignment;
                return;
            }

            // If the ramp is already in the set, Score and LastResult stay as they were, with the
            // landing metrics already zeroed.
            if (!scoredRamps.Add(ramp))
            {
                return;
            }

            LastResult = StuntLandingResult.Landed;
            // Accuracy averages pad and alignment precision. Example: 1.2 s of air, horizontal 0.9
            // and alignment 0.7 give accuracy 0.8, so 120 + 80 points plus any target bonus.
            LastLandingAccuracy = (horizontalPrecision + alignmentPrecision) * 0.5f;
            LastLandingPosition = position;
            LastTargetPointsAvailable = ramp.TargetBonusPoints;
            LastTargetBonus = ramp.GetTargetBonus(position);
            LastPoints = Mathf.RoundToInt(100f * LastAirTime) + Mathf.RoundToInt(100f * LastLandingAccuracy)
                            + LastTargetBonus;
            Score += LastPoints;
            if (IsComplete)
            {
                onArenaCompleted.Invoke();
            }
        }

        /// <summary>
        /// Only a jump already in the air reports Interrupted and keeps its air time; a ramp that
        /// was armed but not launched is cleared silently.
        /// </summary>
        private void InterruptAttempt()
        {
            if (CurrentAirTime > 0f)
            {
                LastResult = StuntLandingResult.Interrupted;
                LastAirTime = CurrentAirTime;
                ClearLandingMetrics();
            }

            ClearAttempt();
        }

        /// <summary>
        /// LastAirTime and LastResult are left to callers, which set them differently per outcome.
        /// </summary>
        private void ClearLandingMetrics()
        {
            LastLandingAccuracy = 0f;
            LastLandingPosition = default;
            LastPoints = 0;
            LastTargetBonus = 0;
            LastTargetPointsAvailable = 0;
        }

        /// <summary>
        /// Ends any armed or active jump without touching the score or LastResult.
        /// </summary>
        private void ClearAttempt()
        {
            armedRamp = null;
            ActiveRamp = null;
            CurrentAirTime = 0f;
        }

        /// <summary>
        /// Scans entries in order, comparing each with the earlier ones for repeats, and reports
        /// only the first problem found; every failure returns false through RampProblem.
        /// </summary>
        private bool ValidateRamps()
        {
            if (ramps.Length == 0)
            {
                return RampProblem($"Stunt Arena Challenge on '{name}': Ramps is empty. Add the Stunt Ramp of each ramp to Ramps.", this);
            }

            for (int i = 0; i < ramps.Length; i++)
            {
                if (!ramps[i])
                {
                    return RampProblem($"Stunt Arena Challenge on '{name}': Ramps element {i} is empty. Drag a Stunt Ramp object into it or remove the element.", this);
                }

                string problem = ramps[i].SetupProblem;
                if (problem != null)
                {
                    return RampProblem($"Stunt Ramp on '{ramps[i].name}': {problem}", ramps[i]);
                }

                for (int j = 0; j < i; j++)
                {
                    if (ramps[j] == ramps[i])
                    {
                        return RampProblem($"Stunt Arena Challenge on '{name}': Ramps element {i} repeats '{ramps[i].name}'. Assign each ramp once.", this);
                    }
                }
            }

            loggedRampProblem = null;
            return true;
        }

        /// <summary>
        /// The context object lets the Console message select the ramp or component at fault. It
        /// always returns false so callers can return it directly.
        /// </summary>
        private bool RampProblem(string message, Object context)
        {
            if (message != loggedRampProblem)
            {
                loggedRampProblem = message;
                Debug.LogWarning(message, context);
            }

            return false;
        }

        /// <summary>
        /// A prefab-asset reference, whose scene is not valid, warns regardless of the flag; an
        /// empty reference warns only when asked.
        /// </summary>
        private void CheckVehicle(bool warnWhenEmpty)
        {
            if (!vehicle)
            {
                if (warnWhenEmpty)
                {
                    Warn("Vehicle is not assigned. Drag the RCCP vehicle from the Hierarchy, or set the Vehicle property after you spawn it.");
                }
            }
            else if (!vehicle.gameObject.scene.IsValid())
            {
                Warn("Vehicle refers to a prefab asset. Drag the vehicle from the Hierarchy.");
            }
        }

        private void Warn(string message)
        {
            Debug.LogWarning($"Stunt Arena Challenge on '{name}': {message}", this);
        }
    }
}
