using System;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {

    /// <summary>
    /// Cinematic impact camera. Listens to RCCP_Events.OnRCCPCollision and, when the player
    /// vehicle's speed loss in one impact exceeds a threshold, moves the camera to a clear shot
    /// of the impact point, slows time and audio pitch, orbits and closes in on the impact
    /// point, and restores time and camera mode when the sequence ends.
    /// </summary>
    [MovedFromAttribute(true, "", null, null)]
    public class RCCP_CrashCamera : RCCP_Singleton<RCCP_CrashCamera> {

        #region PUBLIC PROPERTIES

        /// <summary>
        /// Whether a cinematic sequence is currently running.
        /// </summary>
        public bool InSequence { get; private set; }

        /// <summary>
        /// Whether a crash camera sequence is running. Static so other components can read it without an instance lookup.
        /// </summary>
        public static bool IsActive { get; private set; }

        /// <summary>
        /// Whether this manager has changed Time.timeScale/fixedDeltaTime and not yet restored them.
        /// </summary>
        public static bool OwnsTimeNow { get; private set; }

        /// <summary>
        /// Resets the static state when the play session starts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod (RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics () {
            // SubsystemRegistration runs before the first scene loads. With domain reload off,
            // flags left from the previous play session do not carry over.
            IsActive = false;
            OwnsTimeNow = false;
        }

        /// <summary>
        /// timeScale before this manager's last mutation. Exposed for tests.
        /// </summary>
        public float CapturedTimeScale { get { return capturedTimeScale; } }

        /// <summary>
        /// fixedDeltaTime before this manager's last mutation. Exposed for tests.
        /// </summary>
        public float CapturedFixedDeltaTime { get { return capturedFixedDeltaTime; } }

        /// <summary>
        /// Whether the ease-back to CapturedTimeScale is still in progress.
        /// </summary>
        public bool IsRecoveringTime { get { return recovering; } }

        /// <summary>
        /// Exit cause of the last ended sequence: preempted, vehicle-changed, duration, input or settled. Empty before the first sequence ends.
        /// </summary>
        public string LastExitReason { get { return lastExitReason; } }

        /// <summary>
        /// Current impact anchor point in world space (subject's transform when bound, own position otherwise). Exposed for tests.
        /// </summary>
        public Vector3 AnchorPoint {
            get {
                if (subject == null)
                    return transform.position;

                // The anchor is stored in the vehicle's local space, so it moves and turns with
                // the vehicle after the impact.
                return subject.transform.TransformPoint (localAnchorPoint);
            }
        }

        /// <summary>
        /// Current impact surface normal in world space. Exposed for tests.
        /// </summary>
        public Vector3 AnchorNormal {
            get {
                if (subject == null)
                    return Vector3.forward;

                return subject.transform.TransformDirection (localAnchorNormal);
            }
        }

        #endregion

        #region INSPECTOR

        /// <summary>
        /// Whether OnRCCPCollision should be able to start the cinematic automatically. Off = TriggerCrashCam() is the only way to start it.
        /// </summary>
        [Tooltip ("If on, a hard impact on the player vehicle starts the cinematic. Only impacts that pass the speed loss and cooldown checks start the cinematic. If off, only RCCP.TriggerCrashCam() starts the cinematic.")]
        public bool autoTrigger = true;

        /// <summary>
        /// Whether a new player input ends the sequence. Inputs held from before the impact are ignored.
        /// </summary>
        [Tooltip ("If on, a new throttle, brake, steer or handbrake input ends the cinematic. An input that the player holds from before the impact does not end the cinematic. If off, player input does not end the cinematic.")]
        public bool cancelOnInput;

        /// <summary>
        /// Minimum speed loss in one impact, in m/s (impulse divided by mass), that triggers the cinematic. 12 m/s is roughly 43 km/h.
        /// </summary>
        [Tooltip ("Sets the minimum speed loss in one impact, in m/s, that starts the cinematic. A value of 12 is about 43 km/h of lost speed. The code divides the collision impulse by the mass, so one value works for all vehicles.")]
        [Min(0f)]
        public float minimumDeltaV = 12f;

        /// <summary>
        /// Real-time cooldown between two triggers so a vehicle that rolls does not fire repeatedly. Based on Time.unscaledTime.
        /// </summary>
        [Tooltip ("Sets the minimum real time, in seconds, between two cinematics. With this value, a vehicle that rolls over does not start the cinematic many times.")]
        [Min(0f)]
        public float retriggerCooldown = 5f;

        /// <summary>
        /// Time scale during the sequence. The physics step is scaled by the same value. 1 disables slow motion.
        /// </summary>
        [Tooltip ("Sets the time scale during the cinematic. A value of 0.25 makes time about 4 times slower. The code also scales the physics step by this value. 1 = no slow motion.")]
        [Range(0.05f, 1f)]
        public float slowMotionScale = 0.25f;

        /// <summary>
        /// Minimum real time before the sequence may end on a settled deformation.
        /// </summary>
        [Tooltip ("Sets the minimum real time, in seconds, that the shot stays on screen. The shot stays even if the deformation settles sooner. If Cancel On Input is on, a new player input can end the shot earlier.")]
        [Min(0f)]
        public float minimumDuration = 1f;

        /// <summary>
        /// Hard cap if the deformation solve never settles.
        /// </summary>
        [Tooltip ("Sets the maximum real time, in seconds, of the cinematic. If the vehicle has no soft-body solver, the cinematic ends at this time. The camera moves closer to the impact point during this time.")]
        [Min(0.1f)]
        public float maximumDuration = 3f;

        /// <summary>
        /// Real-time duration of easing timeScale back to the captured baseline. 0 forces an instant restore.
        /// </summary>
        [Tooltip ("Sets the real time, in seconds, that the time scale takes to return to its value from before the cinematic. 0 = the time scale returns at once.")]
        [Min(0f)]
        public float recoverDuration = 0.75f;

        /// <summary>
        /// Start distance from the camera to the impact point. The camera closes in to 75% of it during the sequence.
        /// </summary>
        [Tooltip ("Sets the start distance from the camera to the impact point, in meters. The camera moves closer to 75% of this distance during the cinematic. If no clear position exists, the code tries half of this distance.")]
        [Min(1f)]
        public float shotDistance = 5f;

        /// <summary>
        /// Degrees per second that the azimuth drifts during the sequence. 0 = static shot.
        /// </summary>
        [Tooltip ("Sets how fast the camera turns around the impact point, in degrees per second of real time. A value of 0 keeps the camera in one position. A negative value turns the camera in the opposite direction.")]
        public float orbitSpeed = 7f;

        /// <summary>
        /// Any blocking hit disqualifies a candidate shot.
        /// </summary>
        [Tooltip ("The layers that block the view of the crash camera. The code rejects a camera position if one of these layers is between the position and the impact point. If no clear position exists, the cinematic does not start.")]
        public LayerMask occlusionMask = ~0;

        /// <summary>
        /// FOV the camera moves to during the sequence.
        /// </summary>
        [Tooltip ("Sets the FOV, in degrees, that the camera moves to during the cinematic. A lower value gives a tighter shot.")]
        [Range(10f, 120f)]
        public float crashFOV = 21f;

        /// <summary>
        /// Audio pitch target for the crash sequence. Applied to the RCCP_Pitch mixer parameter if exposed; silent no-op otherwise.
        /// </summary>
        [Tooltip ("Sets the audio pitch during the cinematic, for a slow-motion sound. The code writes this value to the RCCP_Pitch parameter of the RCCP audio mixer. If the mixer has no RCCP_Pitch parameter, the audio does not change. 1 = no pitch change.")]
        [Range(0.1f, 1f)]
        public float crashPitch = 0.65f;

        #endregion

        #region PRIVATE

        /// <summary>
        /// Vehicle in the current sequence. Null while idle.
        /// </summary>
        private RCCP_CarController subject = null;

        /// <summary>
        /// Impact point in subject's local space, so the anchor follows the vehicle.
        /// </summary>
        private Vector3 localAnchorPoint = Vector3.zero;

        /// <summary>
        /// Surface normal at impact in subject's local space.
        /// </summary>
        private Vector3 localAnchorNormal;

        /// <summary>
        /// Shot azimuth, taken at sequence start from the camera-to-impact bearing.
        /// </summary>
        private float shotAzimuth = 0f;

        /// <summary>
        /// Shot elevation, taken at sequence start from the camera-to-impact bearing.
        /// </summary>
        private float shotElevation = 0f;

        /// <summary>
        /// Sequence-start distance from the camera to the impact point.
        /// </summary>
        private float shotStartDistance;

        /// <summary>
        /// Real time at sequence start.
        /// </summary>
        private float sequenceStartUnscaled = 0f;

        /// <summary>
        /// RCCP_Camera.cameraMode captured in BeginSequence so EndSequence can restore it.
        /// </summary>
        private RCCP_Camera.CameraMode previousCameraMode;

        /// <summary>
        /// Whether BeginSequence actually changed RCCP_Camera.cameraMode, so EndSequence only restores it when needed.
        /// </summary>
        private bool cameraModePushed = false;

        /// <summary>
        /// Whether the captured timeScale/fixedDeltaTime baseline is currently live and must be restored.
        /// </summary>
        private bool timeCaptured = false;

        /// <summary>
        /// Last timeScale this manager wrote. Used to detect a change made by another system.
        /// </summary>
        private float lastWrittenTimeScale;

        /// <summary>
        /// Last fixedDeltaTime this manager wrote.
        /// </summary>
        private float lastWrittenFixedDeltaTime;

        /// <summary>
        /// Whether the ease-back to CapturedTimeScale is still in progress.
        /// </summary>
        private bool recovering = false;

        /// <summary>
        /// Real time at recovery start.
        /// </summary>
        private float recoverStartUnscaled = 0f;

        /// <summary>
        /// timeScale at recovery start; lerp anchor while recovering.
        /// </summary>
        private float recoverFromScale;

        /// <summary>
        /// timeScale before this manager's last mutation.
        /// </summary>
        private float capturedTimeScale = 1f;

        /// <summary>
        /// fixedDeltaTime before this manager's last mutation.
        /// </summary>
        private float capturedFixedDeltaTime = 0.02f;

        /// <summary>
        /// Exit cause of the last ended sequence.
        /// </summary>
        private string lastExitReason = "";

        /// <summary>
        /// Reused hit buffer for sightline checks.
        /// </summary>
        private readonly RaycastHit[] sightlineBuffer = new RaycastHit[32];

        /// <summary>
        /// Real time of the last trigger, for the cooldown.
        /// </summary>
        private float lastTriggerUnscaled = -9999f;

        /// <summary>
        /// Input magnitude past which cancelOnInput applies (deadzone).
        /// </summary>
        private const float INPUT_CANCEL_THRESHOLD = 0.1f;

        /// <summary>
        /// Inputs held at sequence start; ignored until they drop below the deadzone.
        /// </summary>
        private bool throttleHeldAtStart = false;
        private bool brakeHeldAtStart = false;
        private bool steerHeldAtStart = false;
        private bool handbrakeHeldAtStart = false;

        /// <summary>
        /// Name of the exposed mixer parameter.
        /// </summary>
        private const string MIXER_PITCH_PARAM = "RCCP_Pitch";

        /// <summary>
        /// Whether this manager has applied the pitch this sequence so the matching restore is exact.
        /// </summary>
        private bool audioApplied = false;

        /// <summary>
        /// Last computed speed loss on the player vehicle.
        /// </summary>
        private float lastDeltaV;

        /// <summary>
        /// Last computed speed loss on the player vehicle, read before the threshold check (passing or not).
        /// </summary>
        public float LastDeltaV {
            get { return lastDeltaV; }
        }

        #endregion

        #region AUDIO

        /// <summary>
        /// Returns the RCCP audio mixer, or null when there is no settings asset or no mixer - slow motion still works, audio just isn't altered.
        /// </summary>
        private AudioMixer ResolveMixer () {

            RCCP_Settings settings = RCCP_Settings.Instance;

            if (settings == null || settings.audioMixer == null || settings.audioMixer.audioMixer == null)
                return null;

            return settings.audioMixer.audioMixer;

        }

        /// <summary>
        /// Sets the RCCP_Pitch mixer param to crashPitch. Silent no-op when the mixer is missing or doesn't expose the param, audioApplied stays false so ClearAudioPitch is also a no-op.
        /// </summary>
        private void ApplyAudioPitch () {

            // A pitch of 1 changes nothing, so the mixer is left untouched and audioApplied stays
            // false.
            if (Mathf.Approximately (crashPitch, 1f))
                return;

            AudioMixer mixer = ResolveMixer ();
            if (mixer == null)
                return;

            // SetFloat returns false when the mixer does not expose the parameter. In that case
            // the later clear is skipped.
            audioApplied = mixer.SetFloat (MIXER_PITCH_PARAM, crashPitch);

        }

        /// <summary>
        /// Clears the RCCP_Pitch mixer param. Skipped when the matching Apply didn't take.
        /// </summary>
        private void ClearAudioPitch () {

            if (!audioApplied)
                return;

            AudioMixer mixer = ResolveMixer ();
            // ClearFloat hands the parameter back to the mixer snapshots instead of writing a
            // fixed value.
            if (mixer != null)
                mixer.ClearFloat (MIXER_PITCH_PARAM);

            // Cleared even if the mixer is gone now, so a second clear does nothing.
            audioApplied = false;

        }

        #endregion

        /// <summary>
        /// Sightline check delegates to RCCP_ShotScoring.IsSightlineBlocked.
        /// </summary>
        private bool IsSightlineBlocked (Vector3 from, Vector3 to, out bool subjectCrossesLine) {
            return RCCP_ShotScoring.IsSightlineBlocked (from, to, (int)occlusionMask, subject != null ? subject.transform : null, sightlineBuffer, out subjectCrossesLine);
        }

        private bool IsSightlineBlocked (Vector3 from, Vector3 to) {
            bool _ignored;
            return IsSightlineBlocked (from, to, out _ignored);
        }

        /// <summary>
        /// Picks a clear camera position for the impact shot at shotDistance, keeping the
        /// subject's position as the vehicle to frame. Returns false if no clear position exists.
        /// </summary>
        public bool SelectShot (Vector3 anchor, Vector3 normal, out Vector3 position) {

            // Without a subject, the anchor itself is the point to frame.
            Vector3 vehiclePoint = subject != null ? subject.transform.position : anchor;
            return RCCP_ShotScoring.SelectImpactShot (anchor, normal, vehiclePoint, shotDistance, (int)occlusionMask, subject != null ? subject.transform : null, sightlineBuffer, out position);

        }

        /// <summary>
        /// Starts the sequence: picks the shot, switches the camera to crash mode, slows time,
        /// records the held inputs and lowers the audio pitch. Returns false if the sequence
        /// could not start.
        /// </summary>
        public bool BeginSequence (RCCP_CarController crashSubject, Vector3 worldPoint, Vector3 worldNormal) {

            if (InSequence)
                return false;

            // The replay director owns the camera and time scale while it is active.
            if (RCCP_ReplayDirector.IsActive)
                return false;

            if (crashSubject == null)
                return false;

            RCCP_Camera cameraComponent = RCCP_SceneManager.Instance != null ? RCCP_SceneManager.Instance.activePlayerCamera : null;
            if (cameraComponent == null)
                return false;
            // Only runs when crash camera mode is enabled on the active player camera.
            if (!cameraComponent.useCrashCameraMode)
                return false;

            // Set before SelectShot because SelectShot reads subject. It is reset on failure, so
            // subject stays null while idle.
            subject = crashSubject;
            localAnchorPoint = subject.transform.InverseTransformPoint (worldPoint);
            localAnchorNormal = subject.transform.InverseTransformDirection (worldNormal);

            Vector3 selectedShotPosition;
            if (!SelectShot (worldPoint, worldNormal, out selectedShotPosition)) {
                subject = null;
                return false;
            }
            // Up to here a failed start has changed nothing but the anchor fields.
            transform.position = selectedShotPosition;

            Vector3 offset = transform.position - worldPoint;
            shotStartDistance = offset.magnitude;
            // Example: an offset of (0, 3, 4) gives a distance of 5, an azimuth of 0 and an
            // elevation of asin(3/5), about 36.9 degrees. The clamp keeps rounding from pushing
            // Asin past ±1. The Max avoids division by zero.
            shotAzimuth = Mathf.Atan2 (offset.x, offset.z) * Mathf.Rad2Deg;
            shotElevation = Mathf.Asin (Mathf.Clamp (offset.y / Mathf.Max (shotStartDistance, 0.001f), -1f, 1f)) * Mathf.Rad2Deg;
            sequenceStartUnscaled = Time.unscaledTime;

            transform.LookAt (worldPoint);

            // Switch the player camera to crash mode for the sequence.
            previousCameraMode = cameraComponent.cameraMode;
            // Set together with the mode change, so EndSequence restores only a mode that was
            // actually changed.
            cameraModePushed = true;
            cameraComponent.cameraMode = RCCP_Camera.CameraMode.CRASH;
            // ResetCamera recalculates the camera state from the new cameraMode.
            cameraComponent.ResetCamera ();

            // The time baseline is taken before anything else reads time. Inputs are recorded now,
            // so a pedal held through the impact does not cancel at once.
            CaptureAndSlowTime ();
            CaptureInputBaseline ();
            ApplyAudioPitch ();

            // Set last, after every step has succeeded, so listeners to the started event see the
            // sequence as active.
            IsActive = true;
            InSequence = true;

            RCCP_Events.Event_OnRCCPCrashCamStarted (subject, worldPoint);
            return true;

        }

        /// <summary>
        /// Shared by every exit path and OnDisable. Idempotent via InSequence. Restores the camera mode, then time, then audio.
        /// </summary>
        public void EndSequence () {

            if (!InSequence)
                return;

            // Kept before subject is cleared, so the ended event still names the vehicle.
            RCCP_CarController endedSubject = subject;
            RCCP_Camera cameraComponent = RCCP_SceneManager.Instance != null ? RCCP_SceneManager.Instance.activePlayerCamera : null;

            // Restore the previous camera mode and recalculate the camera state from it.
            if (cameraModePushed && cameraComponent != null) {
                // If no player camera exists now, the mode is not restored, but the pushed flag is
                // still cleared below.
                cameraComponent.cameraMode = previousCameraMode;
                cameraComponent.ResetCamera ();
            }

            cameraModePushed = false;
            subject = null;

            // With a recoverDuration above 0, this only starts the ease back. LateUpdate finishes
            // it after InSequence is false.
            RestoreTime ();
            ClearAudioPitch ();

            // Cleared before the event, so listeners already see the sequence as ended.
            InSequence = false;
            IsActive = false;

            RCCP_Events.Event_OnRCCPCrashCamEnded (endedSubject);

        }

        /// <summary>
        /// Ends the sequence and restores time at once, without the ease-back.
        /// </summary>
        public void EndSequenceImmediate () {
            EndSequence ();
            // Runs after EndSequence, which may have just started an ease; this cuts the ease
            // short.
            ForceRestoreTimeImmediate ();
        }

        // MARK: Exit evaluation

        /// <summary>
        /// Exit evaluation, called once per LateUpdate while InSequence. Exit order:
        /// preempted/vehicle-changed/duration/input/settled.
        /// </summary>
        private void EvaluateExit () {

            // Real time, so slow motion does not stretch the limits. At 0.25 scale, a 3 s cap
            // passes only 0.75 s of game time.
            float unscaledElapsed = Time.unscaledTime - sequenceStartUnscaled;

            // 1) Subject is gone, or photo mode is active.
            if (subject == null || RCCP_PhotoMode.IsActive) {
                lastExitReason = "preempted";
                EndSequence ();
                return;
            }

            // The active player vehicle is no longer the subject.
            RCCP_SceneManager sceneManager = RCCP_Singleton<RCCP_SceneManager>.Instance;
            // Without a scene manager, this check is skipped.
            if (sceneManager != null && sceneManager.activePlayerVehicle != subject) {
                lastExitReason = "vehicle-changed";
                EndSequence ();
                return;
            }

            // 2) Hard duration cap.
            if (unscaledElapsed >= maximumDuration) {
                lastExitReason = "duration";
                EndSequence ();
                return;
            }

            // 3) Optional cancel on a new player input.
            if (cancelOnInput && subject.Inputs != null && EvaluateInputRisingEdge ()) {
                lastExitReason = "input";
                EndSequence ();
                return;
            }

            // 4) After the minimum duration, end once the deformation solver has settled. Without a solver the cap above ends the cinematic.
            if (unscaledElapsed < minimumDuration)
                return;

            RCCP_DeformationSolver solver = subject.DeformationSolver;
            // If minimumDuration is at least maximumDuration, the cap above always ends the
            // sequence first.
            if (solver != null && solver.IslandsBuilt && solver.IsFullySettled) {
                lastExitReason = "settled";
                EndSequence ();
            }

        }

        // MARK: Input-rising-edge

        /// <summary>
        /// Called at BeginSequence. Records which inputs are already held when the sequence starts.
        /// </summary>
        private void CaptureInputBaseline () {

            // Cleared first, so flags from an earlier sequence do not survive when the subject has
            // no inputs.
            throttleHeldAtStart = false;
            brakeHeldAtStart = false;
            steerHeldAtStart = false;
            handbrakeHeldAtStart = false;

            if (subject == null || subject.Inputs == null)
                return;

            RCCP_Input input = subject.Inputs;

            // Strictly greater, so an input of exactly 0.1 counts as released.
            throttleHeldAtStart = input.throttleInput > INPUT_CANCEL_THRESHOLD;
            brakeHeldAtStart = input.brakeInput > INPUT_CANCEL_THRESHOLD;
            // Absolute value, because steering to either side counts.
            steerHeldAtStart = Mathf.Abs (input.steerInput) > INPUT_CANCEL_THRESHOLD;
            handbrakeHeldAtStart = input.handbrakeInput > INPUT_CANCEL_THRESHOLD;

        }

        /// <summary>
        /// Returns true when any of the four inputs is past THRESHOLD and was not already held since sequence start.
        /// </summary>
        private bool EvaluateInputRisingEdge () {

            RCCP_Input i = subject.Inputs;

            bool throttleNow = i.throttleInput > INPUT_CANCEL_THRESHOLD;
            bool brakeNow = i.brakeInput > INPUT_CANCEL_THRESHOLD;
            bool steerNow = Mathf.Abs (i.steerInput) > INPUT_CANCEL_THRESHOLD;
            bool handbrakeNow = i.handbrakeInput > INPUT_CANCEL_THRESHOLD;

            // Re-arm latched flags first so a press/release/press sequence still cancels on the second edge.
            if (!throttleNow) throttleHeldAtStart = false;
            if (!brakeNow) brakeHeldAtStart = false;
            if (!steerNow) steerHeldAtStart = false;
            if (!handbrakeNow) handbrakeHeldAtStart = false;

            bool throttleCancelled = throttleNow && !throttleHeldAtStart;
            bool brakeCancelled = brakeNow && !brakeHeldAtStart;
            bool steerCancelled = steerNow && !steerHeldAtStart;
            bool handbrakeCancelled = handbrakeNow && !handbrakeHeldAtStart;

            return throttleCancelled || brakeCancelled || steerCancelled || handbrakeCancelled;

        }

        // MARK: Auto-trigger gate

        private void OnEnable () {
            // Paired with the removal in OnDisable, so a disabled instance never reacts to
            // collisions.
            RCCP_Events.OnRCCPCollision += OnCollision;
        }

        private void OnCollision (RCCP_CarController rccp, Collision collision) {

            if (!autoTrigger)
                return;

            if (collision == null || collision.contactCount == 0)
                return;

            // Only the first contact point anchors the shot. The impulse is the total for the
            // whole collision.
            ContactPoint contact = collision.GetContact (0);
            EvaluateImpact (rccp, collision.impulse.magnitude, contact.point, contact.normal);

        }

        /// <summary>
        /// The gate chain: active player vehicle -> not in sequence, photo mode or replay -> speed loss threshold -> cooldown -> BeginSequence. Returns true only if the sequence started.
        /// </summary>
        public bool EvaluateImpact (RCCP_CarController rccp, float impulseMagnitude, Vector3 worldPoint, Vector3 worldNormal) {

            if (rccp == null)
                return false;

            RCCP_SceneManager sceneManager = RCCP_Singleton<RCCP_SceneManager>.Instance;
            if (sceneManager == null || rccp != sceneManager.activePlayerVehicle)
                return false;

            if (InSequence || RCCP_PhotoMode.IsActive || RCCP_ReplayDirector.IsActive)
                return false;

            // Guards the division below against a zero or negative mass.
            if (rccp.Rigid == null || rccp.Rigid.mass <= 0f)
                return false;

            // impulse = ΔP = m*Δv, so dividing by mass yields Δv in m/s - a vehicle-agnostic threshold.
            lastDeltaV = impulseMagnitude / rccp.Rigid.mass;

            if (lastDeltaV < minimumDeltaV)
                return false;

            // A rolling vehicle producing many passing impacts within the cooldown triggers only once.
            if (Time.unscaledTime - lastTriggerUnscaled < retriggerCooldown)
                return false;

            // Arm the cooldown only after BeginSequence actually started - otherwise a selection that finds no clean shot would still consume the window.
            if (!BeginSequence (rccp, worldPoint, worldNormal))
                return false;

            lastTriggerUnscaled = Time.unscaledTime;
            return true;

        }

        /// <summary>
        /// Test-only cooldown reset used between probes.
        /// </summary>
        public void ResetCooldownForTesting () {
            // Same value as the field start, so the next qualifying impact passes the cooldown at
            // once.
            lastTriggerUnscaled = -9999f;
        }

        // MARK: Per-frame update

        private void LateUpdate () {

            // If another system changed the time scale, hand it over and end the sequence.
            if (ReleaseTimeIfChanged ())
                EndSequence ();

            // Recovery tween. ReleaseTimeIfChanged may have just aborted it, so this has to no-op cleanly on that frame.
            if (recovering)
                UpdateTimeRecovery ();

            if (!InSequence)
                return;

            EvaluateExit ();

            // EvaluateExit may have ended the sequence this frame.
            if (!InSequence)
                return;

            UpdateShot ();

        }

        /// <summary>
        /// Anchor and camera position re-evaluated every frame so orbit drift and the distance tween animate together.
        /// </summary>
        private void UpdateShot () {

            Vector3 currentAnchor = AnchorPoint;

            // Orbit drift.
            shotAzimuth += orbitSpeed * Time.unscaledDeltaTime;

            // Progress is measured against maximumDuration even if the shot ends sooner. The
            // ease-out closes in fast, then slowly. At t = 0.5, distanceLerp is 0.75, and a 5 m
            // start gives 4.06 m.
            float t = Mathf.Clamp01 ((Time.unscaledTime - sequenceStartUnscaled) / Mathf.Max (maximumDuration, 0.001f));
            float distanceLerp = 1f - (1f - t) * (1f - t);
            // Distance eases from shotStartDistance to 75% of it.
            float currentDistance = Mathf.Lerp (shotStartDistance, shotStartDistance * 0.75f, distanceLerp);

            // A negative pitch in Quaternion.Euler tilts upward, so this direction has the same
            // azimuth and elevation as the offset measured in BeginSequence.
            Vector3 candidate = currentAnchor + (Quaternion.Euler (-shotElevation, shotAzimuth, 0f) * Vector3.forward) * currentDistance;

            // Per-frame sightline check - hold last good position on occlusion failure so the camera doesn't twitch.
            if (!IsSightlineBlocked (candidate, currentAnchor))
                transform.position = candidate;

            // Runs even when the position is held, so the view keeps the moving anchor centered.
            transform.LookAt (currentAnchor);

        }

        // MARK: Time capture / slow + recover / restore

        /// <summary>
        /// Captures the current timeScale and fixedDeltaTime, then scales both by slowMotionScale.
        /// </summary>
        private void CaptureAndSlowTime () {

            // Stops a second capture from taking the already slowed values as the baseline.
            if (timeCaptured)
                return;

            // Finish a running recovery before capturing a new baseline.
            if (recovering)
                ForceRestoreTimeImmediate ();

            // The values are read after this call, so the baseline is the state after the override
            // is released.
            RCCP_Events.ReleaseSceneTimeOverride ();

            capturedTimeScale = Time.timeScale;
            capturedFixedDeltaTime = Time.fixedDeltaTime;
            timeCaptured = true;

            // Relative to the captured value. A game already at 0.5 drops to 0.125 at the default
            // 0.25.
            Time.timeScale = capturedTimeScale * slowMotionScale;
            // Scaling the step keeps physics steps per real second the same: 0.02 * 0.25 = 0.005 s
            // at timeScale 0.25 is still 50 steps per real second.
            Time.fixedDeltaTime = capturedFixedDeltaTime * slowMotionScale;

            // Recorded so ReleaseTimeIfChanged can tell a write by another system from a write
            // made here.
            lastWrittenTimeScale = Time.timeScale;
            lastWrittenFixedDeltaTime = Time.fixedDeltaTime;

            OwnsTimeNow = true;

        }

        /// <summary>
        /// Restores fixedDeltaTime at once and timeScale either at once or eased over recoverDuration.
        /// </summary>
        private void RestoreTime () {

            if (!timeCaptured)
                return;

            // Don't fight another system that already changed the time scale.
            if (ReleaseTimeIfChanged ()) {

                // Another system's time values stand. The baseline is not restored.
                timeCaptured = false;
                return;

            }

            // Restored at once while timeScale eases back. During the ease, physics runs fewer
            // steps per real second, for example 12.5 instead of 50 at 0.25.
            Time.fixedDeltaTime = capturedFixedDeltaTime;

            if (recoverDuration > 0f) {

                recovering = true;
                recoverStartUnscaled = Time.unscaledTime;
                // The ease starts from the slowed scale. OwnsTimeNow stays true until the ease
                // ends.
                recoverFromScale = Time.timeScale;

            } else {

                Time.timeScale = capturedTimeScale;
                lastWrittenTimeScale = Time.timeScale;
                OwnsTimeNow = false;

            }

            timeCaptured = false;

        }

        /// <summary>
        /// Recovery-tween evaluation, called from LateUpdate. Eases timeScale back to the captured value.
        /// </summary>
        private void UpdateTimeRecovery () {

            if (!recovering)
                return;

            // Another system changed the time scale while recovering: abort and let its writes stand.
            if (ReleaseTimeIfChanged ())
                return;

            // Example: easing from 0.25 to 1 over 0.75 s gives 0.625 after 0.375 s.
            float elapsed = Time.unscaledTime - recoverStartUnscaled;
            if (elapsed >= recoverDuration) {

                // Ends exactly on the captured value, not on the last interpolated step.
                Time.timeScale = capturedTimeScale;
                lastWrittenTimeScale = Time.timeScale;
                recovering = false;
                OwnsTimeNow = false;
                return;

            }

            Time.timeScale = Mathf.Lerp (recoverFromScale, capturedTimeScale, elapsed / recoverDuration);
            lastWrittenTimeScale = Time.timeScale;

        }

        private void OnDisable () {

            RCCP_Events.OnRCCPCollision -= OnCollision;

            // Never leave a timeScale mutation behind when the object is disabled or destroyed mid-sequence.
            EndSequence ();
            // Runs after EndSequence, which may have started an ease that would otherwise stay
            // unfinished.
            ForceRestoreTimeImmediate ();

        }

        private void OnApplicationQuit () {
            ForceRestoreTimeImmediate ();
        }

        /// <summary>
        /// Used by OnApplicationQuit/OnDisable. Undoes the timeScale/fixedDeltaTime mutation at once without touching camera.cameraMode - EndSequence already does that.
        /// </summary>
        private void ForceRestoreTimeImmediate () {

            // Called first, so if another system changed timeScale, both flags are cleared and
            // nothing below overwrites its value.
            ReleaseTimeIfChanged ();

            if (timeCaptured) {

                Time.timeScale = capturedTimeScale;
                Time.fixedDeltaTime = capturedFixedDeltaTime;
                timeCaptured = false;

            } else if (recovering) {

                // fixedDeltaTime is not set here, because RestoreTime restored it when the ease
                // began.
                Time.timeScale = capturedTimeScale;

            }

            recovering = false;
            OwnsTimeNow = false;
            // Also cleared here for paths that reach this method without EndSequence.
            ClearAudioPitch ();

        }

        /// <summary>
        /// Releases time ownership when another system changed the time scale since this manager's last write. Returns true if ownership was released.
        /// </summary>
        private bool ReleaseTimeIfChanged () {

            if (!timeCaptured && !recovering)
                return false;

            // Exact comparison with the value last written here, so any other write, however
            // small, counts as a change.
            if (Time.timeScale == lastWrittenTimeScale)
                return false;

            // Restore the fixed step if it still holds the value written here.
            if (timeCaptured && Time.fixedDeltaTime == lastWrittenFixedDeltaTime)
                Time.fixedDeltaTime = capturedFixedDeltaTime;

            // The captured baseline is not written back, so the other system's timeScale stays in
            // effect.
            timeCaptured = false;
            recovering = false;

            OwnsTimeNow = false;

            return true;

        }

    }

}
