using System;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace QualeVo
{
    /// <summary>
    /// Records the recent history of the vehicles and props in the scene and plays it back as a replay, with rewind, resume, camera shots and saved clips.
    /// The static state resets in [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)] to get a clean state on play.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true, "", (string)null, (string)null)]
    [DefaultExecutionOrder(-13)]
    [DisallowMultipleComponent]
    public class RCCP_ReplayDirector : MonoBehaviour
    {
        #region Inspector

        [Tooltip("Sets the length in seconds of the history in the replay buffer. The director reads this value once, when it starts. The memory use increases in proportion to this value.")]
        [Range(10f, 300f)] public float bufferSeconds = 60f;
        [Tooltip("Sets how many vehicles the director records at the same time. The director records the vehicles nearest to the player vehicle, or nearest to the player camera if there is no player vehicle. The player vehicle always gets a slot. The director reads this value once, when it starts.")]
        [Range(1, 16)] public int maxVehicles = 8;

        [Tooltip("If on, the director also records while there is no player vehicle. The director then selects the vehicles by distance to the player camera. If off (the default), the director does not record without a player vehicle. For example, an empty menu scene records nothing.")]
        public bool recordWhenNoPlayer;

        [Tooltip("If on, the director also records loose Rigidbodies near the recorded vehicles (for example traffic cones, barrels and broken detachable parts), so they replay too. The director reserves memory for props only if this setting is on when it starts.")]
        public bool recordProps = true;

        [Tooltip("Sets the radius in meters around each recorded vehicle in which the director searches for props. The search runs once per second.")]
        [Min(1f)] public float propRadius = 30f;
        [Tooltip("Sets the maximum number of props that the director records at the same time. The director reads this value once, when it starts.")]
        [Range(0, 128)] public int maxProps = 32;

        [Tooltip("Sets the memory budget in MB for the damage snapshots taken before impacts. Snapshot size depends on the vertex count of the damage meshes. If the budget is full, the director removes the oldest snapshots first. The newest snapshot of each vehicle always stays. If a replay needs a removed snapshot, the replay starts after that impact.")]
        [Min(1f)] public float damageSnapshotBudgetMB = 32f;

        [Tooltip("If on, the replay plays in slow motion around each impact on the replay timeline. The slow motion runs only with the Auto shot, in forward play, at a replay speed of 1 or more. Crash Slow-Mo Scale sets the slow-motion speed.")]
        public bool slowMoOnCrashes = true;

        [Tooltip("If on, the player can end the replay and drive on from the current replay moment (a flashback). The replay bar then shows the Resume button, and RCCP.ResumeFromReplay() works. If off, the end of a replay always returns the world to the moment the replay started. Saved clips cannot resume.")]
        public bool allowResume = true;

        [Tooltip("If on, a replay opens paused at the current moment (the end of the replay window), so the player rewinds from there. If off, the replay opens at the start of the window and plays. Saved clips use this setting too.")]
        public bool openAtCurrentMoment = true;

        [Tooltip("Sets the replay speed during crash slow motion, as a factor of the selected replay speed. At 1, the replay speed does not decrease. Works with Slow-Mo On Crashes.")]
        [Range(0.1f, 1f)] public float crashSlowMoScale = 0.5f;

        [Tooltip("Multiplies the replay speed while the replay rewinds. At 1, the replay rewinds in real time. At 2, ten seconds of history rewind in five seconds. The value applies on top of the selected replay speed.")]
        [Range(1f, 4f)] public float rewindSpeed = 1f;

        [Tooltip("Sets the shortest time in seconds that the automatic camera director (the Auto shot) holds one view before it can cut. The length of each hold is between Auto Cut Min and Auto Cut Max.")]
        [Min(0.5f)] public float autoCutMinSeconds = 3f;
        [Tooltip("Sets the longest time in seconds that the automatic camera director (the Auto shot) holds one view before it tries to cut. If this value is lower than Auto Cut Min, the code sets it to Auto Cut Min.")]
        [Min(0.5f)] public float autoCutMaxSeconds = 7f;

        [Tooltip("Sets the time in seconds without input before the replay overlay fades out. At 0, the overlay does not hide. While the replay is paused, the overlay stays visible.")]
        [Min(0f)] public float autoHideSeconds = 3f;

        [Tooltip("The vehicle prefabs that a saved replay clip can spawn. If no unused vehicle in the scene has the recorded name, the code spawns the prefab with the same name. A (Clone) suffix does not affect the match. The code removes the spawned vehicles when the replay stops.")]
        public List<RCCP_CarController> clipVehiclePrefabs = new List<RCCP_CarController>();

        #endregion

        #region Constants

        static readonly float[] SPEEDS = { 0.25f, 0.5f, 1f, 2f }; // Selectable speed steps.

        const string CAMERA_RIG_NAME = "RCCP_ReplayCameraRig";

        public const int MaxWheelsPerVehicle = 8;

        const float MinWindowSeconds = 1f;

        const string NotCurrentMessage = "This RCCP_ReplayDirector is not the scene's active one (RCCP_ReplayDirector.Current): only one enabled director per scene can play replays.";

        #endregion

        Transform cameraRig;

        #region Static

        /// <summary>True while a replay is playing in the current scene.</summary>
        public static bool IsActive { get; internal set; }

        /// <summary>
        /// The director that plays replays: the last one enabled while no replay was running. Other directors refuse to start a replay.
        /// </summary>
        public static RCCP_ReplayDirector Current { get; private set; }

        /// <summary>
        /// The Reset all statics clean-state list.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            IsActive = false;
            Current = null;
            OnStateChanged = null;
        }

        /// <summary>Raised after the replay state changes (play, pause, rewind, seek, shot change).</summary>
        public static event Action<RCCP_ReplayDirector> OnStateChanged;

        /// <summary>True while the current director records the live game (no replay runs and recording is not gated off).</summary>
        public static bool IsRecording { get { return Current != null && Current.isActiveAndEnabled && Current.State == ReplayState.Recording && Current.ShouldRecord(); } }

        #endregion

        /// <summary>
        /// The Camera Rig — the transform the director's camera modes drive. Created on first access in the director's scene.
        /// </summary>
        public Transform CameraRig
        {
            get
            {
                // A Unity null check, so a destroyed rig is created again on the next access.
                if (cameraRig == null) cameraRig = CreateCameraRig();
                return cameraRig;
            }
        }

        /// <summary>
        /// The existing rig, or null — like <see cref="CameraRig"/> but without creating one. For tests and diagnostics.
        /// </summary>
        internal Transform ExistingCameraRig { get { return cameraRig; } }

        Transform CreateCameraRig()
        {
            GameObject rig = new GameObject(CAMERA_RIG_NAME);

            // A new object goes to the active scene; it is moved so the rig lives in the
            // director's scene, if that scene is loaded.
            if (gameObject.scene.IsValid() && gameObject.scene.isLoaded && rig.scene != gameObject.scene)
                SceneManager.MoveGameObjectToScene(rig, gameObject.scene);

            return rig.transform;
        }

        void DestroyCameraRig()
        {
            if (cameraRig == null) return;

            // Children are unparented before destroy, so objects the camera modes parented to the
            // rig, such as the camera, survive.
            for (int i = cameraRig.childCount - 1; i >= 0; i--)
                cameraRig.GetChild(i).SetParent(null, true);

            Destroy(cameraRig.gameObject);
            cameraRig = null;
        }

        #region Public Fields

        /// <summary>The replay buffer (visual record: snapshots, prop records, metadata). Created in Awake from bufferSeconds and maxVehicles.</summary>
        public RCCP_ReplayBuffer Buffer { get; private set; }

        /// <summary>The recording and playback brain. Created in Awake.</summary>
        public RCCP_ReplayCapture Capture { get; private set; }

        /// <summary>Current state: Recording records the buffer, Replaying plays back.</summary>
        public ReplayState State { get; private set; }

        /// <summary>Seconds of history currently in the buffer.</summary>
        public float RecordedSeconds { get { return Buffer != null ? Buffer.Count * Buffer.StepSeconds : 0f; } }

        #endregion

        #region Context (replaying)

        internal long currentFrame = -1; // Frame currently being recorded; -1 outside recording steps

        /// <summary>
        /// The base FixedUpdate step the replay schema is stamped in: the owning crash camera's captured value during a crash sequence, as the global fixed step is stretched in slow motion then.
        /// </summary>
        static float ResolveBaseFixedDeltaTime()
        {
            if (RCCP_CrashCamera.OwnsTimeNow)
            {
                RCCP_CrashCamera crashCamera = FindAnyObjectByType<RCCP_CrashCamera>();
                if (crashCamera != null && crashCamera.CapturedFixedDeltaTime > 0f) return crashCamera.CapturedFixedDeltaTime;
            }

            return Time.fixedDeltaTime;
        }
        /// <summary>
        /// The Is recording step query for the owned passes.
        /// </summary>
        internal bool IsRecordingStep { get { return State == ReplayState.Recording && currentFrame >= 0 && isActiveAndEnabled; } }

        /// <summary>
        /// Frame an impact observer stamps — the walked step while recording, else the last recorded frame; -1 outside.
        /// </summary>
        internal long ImpactFrame { get { if (State != ReplayState.Recording || !isActiveAndEnabled) return -1; return currentFrame >= 0 ? currentFrame : lastRecordedFrame; } }

        /// <summary>
        /// The shared SceneManager reference for the passes — refreshed by Refresh(), never polled per step.
        /// </summary>
        internal RCCP_SceneManager CachedSceneManager { get { return sceneManager; } }

        /// <summary>
        /// The playback engine — created eagerly at Awake so the drawers and UI can query replay state without installing the engine first.
        /// </summary>
        internal RCCP_ReplayPlayback Playback { get { return playback; } }

        #endregion

        #region Playback

        float savedTimeScale = 1f;
        float speed = 1f;
        bool paused, rewinding;
        bool crashSlowMo;
        bool photoModeWasActive;
        bool savedAudioPause;

        /// <summary>Sets how many times the player can resume from a replay (a flashback). Call ResetResumeCount() to restore the full count, for example at the start of each race. At 0, the number of resumes is unlimited. The Resume button of the replay bar shows the remaining count and hides at zero.</summary>
        [Tooltip("Sets how many times the player can resume from a replay (a flashback). Call ResetResumeCount() to restore the full count, for example at the start of each race. At 0, the number of resumes is unlimited. The Resume button of the replay bar shows the remaining count and hides at zero.")]
        [Min(0f)] public int maxResumes;

        /// <summary>True while the replay is paused (no simulation steps).</summary>
        public bool IsPaused { get { return paused; } }

        /// <summary>Replay speed as a factor: 0.25, 0.5, 1 or 2.</summary>
        public float PlaybackSpeed { get { return speed; } }

        /// <summary>True while the replay plays backwards.</summary>
        public bool IsRewinding { get { return rewinding; } }

        /// <summary>Length in seconds of the replay window; 0 outside a replay.</summary>
        public float TimelineLength
        {
            get
            {
                if (State != ReplayState.Replaying || Buffer == null) return 0f;
                return (playback.WindowEnd - playback.WindowStart) * Buffer.StepSeconds;
            }
        }

        /// <summary>Position in seconds of the replay from the start of the window; 0 outside a replay.</summary>
        public float TimelinePosition
        {
            get
            {
                if (State != ReplayState.Replaying || Buffer == null) return 0f;
                return (playback.Frame - playback.WindowStart) * Buffer.StepSeconds;
            }
        }

        /// <summary>Number of impacts on the replay timeline; 0 outside a replay.</summary>
        public int ImpactCount { get { return State == ReplayState.Replaying ? playback.ImpactCount : 0; } }

        /// <summary>Time in seconds of an impact on the replay timeline; 0 outside a replay.</summary>
        public float ImpactTime(int index)
        {
            if (State != ReplayState.Replaying) return 0f;
            return playback.ImpactTime(index);
        }

        /// <summary>Number of moments on the replay timeline where a vehicle joins the recording.</summary>
        public int CutCount
        {
            get
            {
                int count = 0;
                for (int slot = 0; slot < SlotCountForCuts; slot++)
                    if (IsFirstCutAt(slot)) count++;
                return count;
            }
        }

        /// <summary>Time in seconds of a vehicle-join moment on the replay timeline, or 0.</summary>
        public float CutTime(int index)
        {
            int found = 0;
            for (int slot = 0; slot < SlotCountForCuts; slot++)
            {
                if (!IsFirstCutAt(slot)) continue;
                // found++ compares before it increments, so index 0 returns the first distinct
                // join frame.
                if (found++ == index) return (SlotCutFrame(slot) - playback.WindowStart) * Buffer.StepSeconds;
            }

            return 0f;
        }

        int SlotCountForCuts
        {
            get
            {
                if (State != ReplayState.Replaying || Buffer == null || Capture == null || Capture.Slots == null) return 0;
                return Capture.Slots.Length;
            }
        }

        long SlotCutFrame(int slot)
        {
            if (playback.SlotVehicle(slot) == null) return -1;
            long first = Capture.SlotFirstFrame(slot);
            // A join at or before the window start is not a cut on the timeline, and nor is one
            // after the window end.
            if (first <= playback.WindowStart || first > playback.WindowEnd) return -1;
            return first;
        }

        bool IsFirstCutAt(int slot)
        {
            long frame = SlotCutFrame(slot);
            if (frame < 0) return false;
            // Slots that join on the same frame count once; only the lowest slot with that frame
            // is counted.
            for (int i = 0; i < slot; i++)
                if (SlotCutFrame(i) == frame) return false;
            return true;
        }

        /// <summary>
        /// Present timeline scale: the selected speed times the rewind and crash multipliers while stepping, 0 while held (paused without rewind). Crash slow-mo applies only at forward speeds of 1 and above.
        /// </summary>
        private float ReplayTimeScale
        {
            // Rewind uses rewindSpeed, never below 1, times speed: at speed 0.5 and rewindSpeed 2
            // the scale is 1. Crash slow motion only applies forward at speed 1 or more: at speed
            // 2 and scale 0.5 it is 1.
            get { return IsStepping ? speed * (rewinding ? Mathf.Max(1f, rewindSpeed) : (crashSlowMo && speed >= 1f ? crashSlowMoScale : 1f)) : 0f; }
        }

        /// <summary>True while the replay steps the simulation.</summary>
        public bool IsStepping { get { return State == ReplayState.Replaying && (!paused || rewinding); } }

        void ApplyReplayTimeScale()
        {
            // Photo mode owns Time.timeScale while it is active; LateUpdate applies the replay
            // scale again when photo mode ends.
            if (State != ReplayState.Replaying || RCCP_PhotoMode.IsActive) return;

            Time.timeScale = ReplayTimeScale;
        }

        /// <summary>True while the replay is in crash slow motion.</summary>
        public bool IsCrashSlowMoActive { get { return State == ReplayState.Replaying && crashSlowMo && !rewinding && speed >= 1f; } }

        internal void SetCrashSlowMo(bool active)
        {
            // Outside a replay the flag is always forced off.
            if (State != ReplayState.Replaying) active = false;
            if (crashSlowMo == active) return;
            crashSlowMo = active;

            ApplyReplayTimeScale();
            RaiseStateChanged();
        }

        /// <summary>Steps the replay speed to the next value in 0.25, 0.5, 1, 2 (wraps around).</summary>
        public void CyclePlaybackSpeed()
        {
            int current = 0;

            // An unknown speed leaves index 0, so the next step is 0.5. With several approximate
            // matches the last index wins.
            for (int i = 0; i < SPEEDS.Length; i++)
                if (Mathf.Approximately(SPEEDS[i], speed)) current = i;

            SetPlaybackSpeed(SPEEDS[(current + 1) % SPEEDS.Length]);
        }

        bool resumeCutPending;

        string lastStartMessage = "";

        /// <summary>
        /// The message of the last StartReplay or PlayClip call: the reason it refused, or a note about the start.
        /// </summary>
        public string LastStartMessage { get { return lastStartMessage; } }

        /// <summary>True while a saved clip plays.</summary>
        public bool IsPlayingClip { get { return clipCapture != null; } }

        #endregion

        #region Replay Control

        /// <summary>
        /// Starts a replay of the recorded buffer. Returns Started, or the reason it refused (see LastStartMessage).
        /// </summary>
        public RCCP_ReplayStartResult StartReplay()
        {
            lastStartMessage = "";
            if (IsActive || State == ReplayState.Replaying) return Fail(RCCP_ReplayStartResult.AlreadyActive, "A replay is already running.");
            if (Current != this) return Fail(RCCP_ReplayStartResult.Failed, NotCurrentMessage);
            if (RCCP_PhotoMode.IsActive) return Fail(RCCP_ReplayStartResult.PhotoModeActive, "Exit photo mode first.");
            if (IsMultiplayerSession()) return Fail(RCCP_ReplayStartResult.Multiplayer, "Replays are not available in multiplayer sessions.");
            // Fast refusal on raw buffer length; the playable window is checked again after
            // PrepareWindow, since it can be shorter.
            if (Buffer == null || Buffer.Count * Buffer.StepSeconds < MinWindowSeconds) return Fail(RCCP_ReplayStartResult.BufferTooShort, "Less than 1 second has been recorded.");
            if (AnyLegacyRecorderBusy()) return Fail(RCCP_ReplayStartResult.LegacyRecorderBusy, "An RCCP_Recorder on a recorded vehicle is recording or playing.");

            // Refresh runs before the window is prepared, so the participants and props match the
            // scene at start.
            Refresh();
            // PrepareWindow can write lastStartMessage through SetStartMessage; that note is
            // copied before Fail replaces it, and appended to the refusal.
            float playable = playback.PrepareWindow(Buffer.OldestFrame, Buffer.NewestFrame);
            if (playable < MinWindowSeconds)
            {
                string windowMessage = lastStartMessage;
                return Fail(RCCP_ReplayStartResult.BufferTooShort, "Less than 1 second is playable (" + playable.ToString("F2") + " s)." + (windowMessage.Length > 0 ? " " + windowMessage : ""));
            }

            // A running crash sequence ends first, so the crash camera gives back its time scale
            // and fixed step before savedTimeScale is read.
            if (RCCP_CrashCamera.OwnsTimeNow)
            {
                RCCP_CrashCamera crashCamera = FindAnyObjectByType<RCCP_CrashCamera>();
                if (crashCamera != null) crashCamera.EndSequenceImmediate();
            }

            // Overrides and deferred interpolation writes are settled before the world state is
            // captured, so the capture sees resting values, not temporary ones.
            worldState.ReleaseOverrides();
            FlushPendingInterpolation();
            RCCP_Events.ReleaseSceneTimeOverride();
            // savedTimeScale and the audio pause are read after the crash sequence ends, so stop
            // and resume restore the live values.
            savedTimeScale = Time.timeScale;
            savedAudioPause = AudioListener.pause;
            currentFrame = -1;
            recordingStepAccumulator = 0f;

            try
            {
                // Capture comes before Freeze, so the restore point holds the live, unfrozen
                // state.
                worldState.Capture(Capture);
                worldState.Freeze(Capture);
                CountBrokenPartEffects();
                // State and IsActive are set before playback.Begin and the seek, since playback
                // and camera code check State.
                State = ReplayState.Replaying;
                IsActive = true;
                paused = false;
                rewinding = false;
                playback.Begin();
                speed = 1f;
                crashSlowMo = false;

                // Opening at the current moment seeks to the window end and pauses, so the player
                // rewinds from now; ReplayTimeScale is then 0.
                if (openAtCurrentMoment)
                {
                    playback.SeekTo(playback.WindowEnd);
                    paused = true;
                }

                ResetReplayWheels();
                ApplyReplayTimeScale();
                cameraDirector.Begin();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                // Any exception during start rolls back the camera, playback and world state and
                // returns to Recording, so a failed start never leaves the world frozen.
                RollBackFailedStart();
                return Fail(RCCP_ReplayStartResult.Failed, "The replay could not start and the live world was restored: " + e.Message);
            }

            RCCP_Events.Event_OnRCCPReplayStarted();
            RaiseStateChanged();
            return RCCP_ReplayStartResult.Started;
        }

        void RollBackFailedStart()
        {
            crashSlowMo = false;

            // Each rollback step has its own try, so one failing step never skips the restores
            // after it.
            try { cameraDirector.End(); } catch (Exception e) { Debug.LogException(e); }
            try { playback.End(); } catch (Exception e) { Debug.LogException(e); }
            try { worldState.Restore(); } catch (Exception e) { Debug.LogException(e); }
            try { worldState.ReleaseOverrides(); } catch (Exception e) { Debug.LogException(e); }

            FlushPendingInterpolation();
            Time.timeScale = savedTimeScale;
            AudioListener.pause = savedAudioPause;
            State = ReplayState.Recording;
            IsActive = false;
            paused = false;
            rewinding = false;
        }

        int resumesUsed;
        float lastResumeDiscardedSeconds;

        /// <summary>True while the player can resume driving from the current replay moment.</summary>
        public bool CanResume { get { return State == ReplayState.Replaying && allowResume && clipCapture == null && (maxResumes <= 0 || resumesUsed < maxResumes); } }

        /// <summary>How many resumes the player has used since the last ResetResumeCount().</summary>
        public int ResumesUsed { get { return resumesUsed; } }

        /// <summary>How many resumes are left, or -1 when the number is unlimited.</summary>
        public int ResumesRemaining { get { return maxResumes > 0 ? Mathf.Max(0, maxResumes - resumesUsed) : -1; } }

        /// <summary>Seconds of history the last resume dropped after the resume moment.</summary>
        public float LastResumeDiscardedSeconds { get { return lastResumeDiscardedSeconds; } }

        /// <summary>Restores the full resume count.</summary>
        public void ResetResumeCount()
        {
            resumesUsed = 0;
            RaiseStateChanged();
        }

        /// <summary>
        /// Ends the replay and lets the player drive on from the current replay moment. The history after that moment is dropped. False when resuming is not possible.
        /// </summary>
        public bool ResumeFromReplay()
        {
            if (!CanResume) return false;
            if (RCCP_PhotoMode.IsActive) ExitScenePhotoModes();
            if (rewinding) SetRewinding(false);
            RestoreRewindAssists();
            crashSlowMo = false;

            long frame = playback.Frame;
            // Seconds dropped: frames from the resume frame to the window end. With window end
            // 1200, frame 900 and a 0.02 s step, this is 6 s.
            lastResumeDiscardedSeconds = Mathf.Max(0f, (playback.WindowEnd - frame) * Buffer.StepSeconds);
            resumesUsed++;
            // Seeks to the frame it is already on, so the poses are applied again after the rewind
            // and assists are settled, before restore.
            playback.SeekTo(frame);
            ResetReplayWheels();
            // Colliders follow the kinematic poses before presence is read and the world is
            // restored.
            Physics.SyncTransforms();

            HashSet<RCCP_CarController> presentVehicles = new HashSet<RCCP_CarController>();
            HashSet<Rigidbody> presentProps = new HashSet<Rigidbody>();

            for (int i = 0; i < Buffer.MaxVehicles; i++)
            {
                RCCP_CarController car = playback.SlotVehicle(i);
                // Only vehicles and props present at the resume frame go to the partial restore;
                // the others keep the state captured at start.
                if (car != null && playback.IsSlotPresent(i, frame)) presentVehicles.Add(car);
            }

            Rigidbody[] props = Capture.Props;
            if (props != null)
            {
                // Bounded by both the captured prop array and the buffer's prop slots, since the
                // two lengths can differ.
                for (int i = 0; i < props.Length && i < Buffer.MaxProps; i++)
                    if (props[i] != null && Buffer.Prop(frame, i).present) presentProps.Add(props[i]);
            }

            // Playback ends before the world restore, and the restore comes before State goes back
            // to Recording.
            playback.End();
            worldState.Restore(presentVehicles, presentProps);
            try { cameraDirector.End(); } catch (Exception e) { Debug.LogException(e); }

            Time.timeScale = savedTimeScale;
            AudioListener.pause = savedAudioPause;
            State = ReplayState.Recording;
            IsActive = false;
            paused = false;
            rewinding = false;

            // History after the resume frame is truncated in both the buffer and the capture, so
            // the next recorded frame follows the resume frame directly.
            Buffer.TruncateAfter(frame);
            Capture.TruncateAfter(frame);
            // lastRecordedFrame becomes the resume frame, so ImpactFrame points there until the
            // next step records.
            lastRecordedFrame = frame;
            recordingStepAccumulator = 0f;
            // No cut is marked, so the resumed driving joins the kept history as one continuous
            // timeline.
            resumeCutPending = false;

            RCCP_Events.Event_OnRCCPReplayResumed();
            RCCP_Events.Event_OnRCCPReplayEnded();
            RaiseStateChanged();
            return true;
        }

        /// <summary>Ends the replay and returns the world to the moment the replay started.</summary>
        public void StopReplay()
        {
            // Returns at once outside a replay; OnDisable and OnApplicationQuit rely on this to
            // call it unconditionally.
            if (State != ReplayState.Replaying) return;
            if (RCCP_PhotoMode.IsActive) ExitScenePhotoModes();
            RestoreRewindAssists();
            crashSlowMo = false;

            playback.End();
            worldState.Restore();
            try { cameraDirector.End(); } catch (Exception e) { Debug.LogException(e); }

            Time.timeScale = savedTimeScale;
            AudioListener.pause = savedAudioPause;
            State = ReplayState.Recording;
            IsActive = false;
            paused = false;
            rewinding = false;

            // A clip ends after the restore, so the live buffer, capture and playback are back
            // before the cut below is marked.
            EndClip();
            // With -1, ImpactFrame reports no frame until a new frame records.
            lastRecordedFrame = -1;
            recordingStepAccumulator = 0f;
            // Marks a cut at the next frame, so the history before and after the replay is never
            // played as one continuous stretch.
            Buffer.MarkCut(Buffer.NextFrame);

            RCCP_Events.Event_OnRCCPReplayEnded();
            RaiseStateChanged();
        }

        /// <summary>Pauses or continues the replay.</summary>
        public void SetPaused(bool pause)
        {
            if (State != ReplayState.Replaying) return;
            paused = pause;
            ApplyReplayTimeScale();
            RaiseStateChanged();
        }

        /// <summary>Sets the replay speed to the nearest of 0.25, 0.5, 1 and 2.</summary>
        public void SetPlaybackSpeed(float playbackSpeed)
        {
            float nearest = SPEEDS[0];

            // Ties keep the lower step: 0.375 becomes 0.25.
            for (int i = 1; i < SPEEDS.Length; i++)
                if (Mathf.Abs(SPEEDS[i] - playbackSpeed) < Mathf.Abs(nearest - playbackSpeed)) nearest = SPEEDS[i];

            speed = nearest;
            ApplyReplayTimeScale();
            RaiseStateChanged();
        }

        /// <summary>Plays the replay backwards or forwards again.</summary>
        public void SetRewinding(bool rewind)
        {
            if (State != ReplayState.Replaying || rewinding == rewind) return;

            rewinding = rewind;
            playback.Rewinding = rewind;

            if (rewind) NeutraliseRewindAssists();
            else RestoreRewindAssists();

            // Leaving rewind seeks to the current frame, so forward play starts from an exact
            // recorded pose.
            if (!rewind) playback.SeekTo(playback.Frame);

            ResetReplayWheels();
            ApplyReplayTimeScale();
            RaiseStateChanged();
        }

        void ResetReplayWheels()
        {
            for (int i = 0; i < Buffer.MaxVehicles; i++)
                RCCP_WheelSolver.ResetWheels(playback.SlotVehicle(i));
        }

        RCCP_Stability[] rewindStability;
        bool[] rewindESP;
        bool[] rewindABS;
        bool[] rewindTCS;
        int rewindAssistCount;

        /// <summary>
        /// Turns off ESP, ABS and TCS on the replayed vehicles while rewinding, and remembers their settings.
        /// </summary>
        void NeutraliseRewindAssists()
        {
            // Restores first, so the stored assist values are always the live ones, never values
            // this method already turned off.
            RestoreRewindAssists();

            int count = Buffer != null ? Buffer.MaxVehicles : 0;
            // The arrays are only reallocated when the slot count changes. Entries fill from index
            // 0 and skip slots without RCCP_Stability, so rewindAssistCount can be less than the
            // length.
            if (rewindStability == null || rewindStability.Length != count)
            {
                rewindStability = new RCCP_Stability[count];
                rewindESP = new bool[count];
                rewindABS = new bool[count];
                rewindTCS = new bool[count];
            }

            for (int i = 0; i < count; i++)
            {
                RCCP_CarController car = playback.SlotVehicle(i);
                RCCP_Stability stability = car != null ? car.GetComponentInChildren<RCCP_Stability>(true) : null;
                if (stability == null) continue;

                rewindStability[rewindAssistCount] = stability;
                rewindESP[rewindAssistCount] = stability.ESP;
                rewindABS[rewindAssistCount] = stability.ABS;
                rewindTCS[rewindAssistCount] = stability.TCS;
                rewindAssistCount++;

                stability.ESP = false;
                stability.ABS = false;
                stability.TCS = false;
            }
        }

        /// <summary>
        /// Gives the remembered ESP, ABS and TCS settings back to the vehicles.
        /// </summary>
        void RestoreRewindAssists()
        {
            for (int i = 0; i < rewindAssistCount; i++)
            {
                RCCP_Stability stability = rewindStability[i];
                if (stability != null)
                {
                    stability.ESP = rewindESP[i];
                    stability.ABS = rewindABS[i];
                    stability.TCS = rewindTCS[i];
                }
                // The reference is cleared, so a destroyed or later vehicle is never written on
                // the next restore.
                rewindStability[i] = null;
            }

            rewindAssistCount = 0;
        }

        #endregion

        #region Private Fields

        long fixedStepCounter;
        RCCP_ReplayLatePhase late;
        RCCP_SceneManager sceneManager; // Cached SceneManager reference
        float recordingStepAccumulator;
        float nextRefreshTime;

        /// <summary>Rigidbodies whose resting interpolation mode is written back after a short wait.</summary>
        readonly List<UnityEngine.Rigidbody> pendingInterpolationBodies = new List<Rigidbody>(32);
        readonly List<RigidbodyInterpolation> pendingInterpolationModes = new List<RigidbodyInterpolation>(32);
        readonly List<long> pendingInterpolationSteps = new List<long>(32);

        RCCP_ReplayWorldState worldState;

        RCCP_ReplayPlayback playback;
        RCCP_ReplayCameraDirector cameraDirector;

        RCCP_ReplayBuffer ownBuffer;
        RCCP_ReplayCapture ownCapture;
        RCCP_ReplayPlayback ownPlayback;
        RCCP_ReplayCapture clipCapture;

        /// <summary>
        /// Turns off interpolation on a Rigidbody and writes its resting mode back two FixedUpdates later; repeat calls for the same body restart the wait.
        /// </summary>
        internal void ParkInterpolation(UnityEngine.Rigidbody rb, UnityEngine.RigidbodyInterpolation restingMode)
        {
            if (rb == null) return;
            for (int i = 0; i < pendingInterpolationBodies.Count; i++)
                if (pendingInterpolationBodies[i] == rb) { pendingInterpolationSteps[i] = fixedStepCounter + 2; rb.interpolation = UnityEngine.RigidbodyInterpolation.None; return; }
            rb.interpolation = UnityEngine.RigidbodyInterpolation.None;
            // A resting mode of None needs no write back, so nothing is queued.
            if (restingMode == UnityEngine.RigidbodyInterpolation.None) return;
            pendingInterpolationBodies.Add(rb); pendingInterpolationModes.Add(restingMode); pendingInterpolationSteps.Add(fixedStepCounter + 2);
        }

        /// <summary>
        /// Runs due deferred resting-mode writes (all of them when 'all' is true).
        /// </summary>
        void ProcessPendingInterpolation(bool all)
        {
            // Walks backwards so RemoveAt keeps the unvisited indices valid. The three lists stay
            // the same length and index-aligned.
            for (int i = pendingInterpolationBodies.Count - 1; i >= 0; i--)
            {
                if (!all && fixedStepCounter < pendingInterpolationSteps[i]) continue;
                Rigidbody rb = pendingInterpolationBodies[i];

                if (rb != null) rb.interpolation = pendingInterpolationModes[i];
                pendingInterpolationBodies.RemoveAt(i); pendingInterpolationModes.RemoveAt(i); pendingInterpolationSteps.RemoveAt(i);
            }
        }

        /// <summary>
        /// Applies every pending resting-mode write immediately: replay start and OnDisable.
        /// </summary>
        void FlushPendingInterpolation()
        {
            ProcessPendingInterpolation(all: true);
        }

        #endregion

        #region Monobehaviour Functions

        void Awake()
        {
            float baseFixedDelta = ResolveBaseFixedDeltaTime();
            // Buffer slots come from seconds over the base step, rounded up: 60 s at a 0.02 s step
            // gives 3000 frames. The base step comes from the crash camera while it owns time, so
            // a slow-motion fixed step at start never inflates the capacity.
            int capacity = Mathf.CeilToInt(bufferSeconds / baseFixedDelta);

            // Props get zero slots when recordProps is off at Awake, so turning it on later
            // records no props. The 64 * maxVehicles argument scales with the vehicle count.
            Buffer = new RCCP_ReplayBuffer(capacity, maxVehicles, MaxWheelsPerVehicle, recordProps ? maxProps : 0, 64 * maxVehicles, baseFixedDelta);
            Capture = new RCCP_ReplayCapture(this, Buffer);
            worldState = new RCCP_ReplayWorldState(this);
            playback = new RCCP_ReplayPlayback(this, Buffer, Capture);
            cameraDirector = new RCCP_ReplayCameraDirector(this);

            // Reuses an existing late-phase component so a second Awake never adds a duplicate,
            // and hides it from the Inspector.
            if (!TryGetComponent<RCCP_ReplayLatePhase>(out late))
                late = gameObject.AddComponent<RCCP_ReplayLatePhase>();
            late.hideFlags = HideFlags.HideInInspector;

            late.director = this;
            State = ReplayState.Recording;
        }

        void Start()
        {
            Refresh();
        }

        /// <summary>
        /// Enables recording (default). Register your own actions to versions of these methods using the override keyword in your derived class.
        /// </summary>
        protected virtual void OnEnable()
        {
            recordingStepAccumulator = 0f;
            // Last-enabled-director rule: the director enabled last becomes Current, unless another director is replaying.
            if (Current == null || !IsActive) Current = this;
            else if (Current != this) Debug.LogWarning("RCCP_ReplayDirector: '" + name + "' was enabled while '" + Current.name + "' is replaying, so it did NOT become the current director — stopping that replay through the RCCP facade has to keep working. A scene should hold one director; remove the extra one.");
            // Re-enabling cuts the timeline, so time spent disabled is never played as continuous.
            if (Buffer != null) Buffer.MarkCut(Buffer.NextFrame);

            RCCP_InputManager.OnReplay += InputManager_OnReplay;
            Application.logMessageReceived += OnLogMessage;
        }

        void InputManager_OnReplay()
        {
            // Only the current replay director acts on the Replay input.
            if (Current != this) return;

            // The player vehicle's legacy recorder handles the Replay input itself.
            RCCP_CarController controller = sceneManager != null ? sceneManager.activePlayerVehicle : null;
            // A player vehicle with a legacy recorder takes the Replay input, and this director
            // does nothing.
            if (controller != null && controller.OtherAddonsManager != null && controller.OtherAddonsManager.Recorder != null)
                return;

            // Toggle: input starts a replay when idle and stops one when playing.
            if (State == ReplayState.Replaying)
                StopReplay();
            else if (StartReplay() != RCCP_ReplayStartResult.Started && lastStartMessage.Length > 0)
                RCCP_Events.Event_OnRCCPUIInformer(lastStartMessage);
        }

        /// <summary>
        /// Disables recording (default). Register your own actions to versions of these methods using the override keyword in your derived class.
        /// </summary>
        protected virtual void OnDisable()
        {
            RCCP_InputManager.OnReplay -= InputManager_OnReplay;
            Application.logMessageReceived -= OnLogMessage;
            // Stops a running replay before overrides are released and Current is cleared; outside
            // a replay this does nothing.
            StopReplay();

            if (worldState != null) worldState.ReleaseOverrides();
            FlushPendingInterpolation();
            // Current is cleared only if it is this director; another director's claim stays.
            if (Current == this) Current = null;
            currentFrame = -1;
            lastRecordedFrame = -1;
            recordingStepAccumulator = 0f;
        }

        void OnDestroy()
        {
            EndClip();
            // The capture is disposed after EndClip, which puts the director's own capture back
            // first.
            if (Capture != null) Capture.Dispose();
            DestroyCameraRig();
        }

        void OnApplicationQuit()
        {
            StopReplay();
        }

        /// <summary>
        /// Pauses a running replay when the application is paused.
        /// </summary>
        /// <param name="pauseStatus">
        /// The pause status value for this operation.
        /// </param>
        void OnApplicationPause(bool pauseStatus)
        {
            if (pauseStatus && State == ReplayState.Replaying)
                SetPaused(true);
        }

        void OnValidate()
        {
            if (autoCutMaxSeconds < autoCutMinSeconds) autoCutMaxSeconds = autoCutMinSeconds;
        }

        void FixedUpdate()
        {
            // Frame-stamp hygiene: the impact observer must never stamp against a forgotten frame from a past step
            currentFrame = -1;
            fixedStepCounter++;
            // Deferred interpolation writes run before the replay or recording work of this step,
            // so a body parked two steps ago gets its mode back first.
            if (pendingInterpolationBodies.Count > 0) ProcessPendingInterpolation(all: false);
            if (worldState != null) worldState.TickPendingRelease();
            if (State == ReplayState.Replaying)
            {
                // Skidmarks are held off on every replay step, not once at start.
                worldState.HoldSkidmarksOff();
                // A held replay (paused, not rewinding) still gets a hold step every FixedUpdate,
                // so the frozen pose stays in place.
                if (!IsStepping) { playback.HoldStep(); }
                else playback.EarlyStep();
            }
            else if (State == ReplayState.Recording && Buffer != null)
            {
                // Auto-Recording Gate: the buffer persists, nothing is deleted.
                if (!ShouldRecord())
                {
                    // A paused recording marks a cut on the next recorded frame, so playback never
                    // blends across the gap. The buffer keeps its history.
                    resumeCutPending = true;
                    recordingStepAccumulator = 0;
                    // With -1, ImpactFrame reports no frame while recording is gated off.
                    lastRecordedFrame = -1;
                    return;
                }

                // Frames record once per buffer step.
                recordingStepAccumulator += Time.fixedDeltaTime;
                // The small tolerance keeps float drift from skipping a frame when the fixed step
                // equals the buffer step exactly.
                if (recordingStepAccumulator < Buffer.StepSeconds - 1e-6f) return;
                // Subtracting the step instead of zeroing keeps the remainder, so a fixed step
                // shorter than the buffer step still records at the buffer rate on average.
                recordingStepAccumulator -= Buffer.StepSeconds;

                long frame = Buffer.BeginFrame();
                if (resumeCutPending)
                {
                    Buffer.MarkCut(frame);
                    resumeCutPending = false;
                }
                Capture.SampleEarly(frame);
                currentFrame = frame;
                lastRecordedFrame = frame;
            }
        }

        void Update()
        {
            if (State != ReplayState.Recording || Capture == null) return;
            if (Time.unscaledTime >= nextRefreshTime) Refresh();
        }

        void LateUpdate()
        {
            if (State != ReplayState.Replaying)
            {
                photoModeWasActive = false;
                return;
            }

            bool photoActive = RCCP_PhotoMode.IsActive;
            // Applies the scale only on the frame photo mode turns off.
            if (photoModeWasActive && !photoActive)
                ApplyReplayTimeScale();
            photoModeWasActive = photoActive;

            // The camera uses unscaled time, so it keeps moving while the replay is paused or
            // slowed.
            cameraDirector.Tick(Time.unscaledDeltaTime);
        }

        #endregion

        #region Internals

        bool ShouldRecord()
        {
            if (recordWhenNoPlayer) return true;
            return (sceneManager != null) && (sceneManager.activePlayerVehicle != null);
        }

        void Refresh()
        {
            // The next refresh is one second of unscaled time ahead, so discovery keeps its pace
            // when the time scale changes.
            nextRefreshTime = Time.unscaledTime + RefreshInterval;
            if (sceneManager == null) sceneManager = RCCP_Singleton<RCCP_SceneManager>.Instance;
            Capture.RefreshParticipants();
            if (recordProps) Capture.RefreshProps();
        }

        RCCP_ReplayStartResult Fail(RCCP_ReplayStartResult result, string message)
        {
            lastStartMessage = message;
            if (RCCP_Settings.Instance != null && RCCP_Settings.Instance.verboseLog)
                Debug.Log("RCCP_ReplayDirector: StartReplay refused (" + result + "): " + message);
            return result;
        }

        void RaiseStateChanged()
        {
            // The handler is copied once, so an unsubscribe during the call cannot null it between
            // the check and the call.
            Action<RCCP_ReplayDirector> handler = OnStateChanged;
            if (handler != null) handler(this);
        }

        static bool IsMultiplayerSession()
        {
            return false;
        }

        bool AnyLegacyRecorderBusy()
        {
            RCCP_CarController[] slots = Capture != null ? Capture.Slots : null;
            if (slots == null) return false;

            for (int i = 0; i < slots.Length; i++)
            {
                RCCP_CarController car = slots[i];
                if (car == null) continue;

                RCCP_OtherAddons addons = car.OtherAddonsManager;
                if (addons != null && addons.Recorder != null && addons.Recorder.mode != RCCP_Recorder.RecorderMode.Neutral)
                    return true;
            }

            return false;
        }

        #endregion

        #region Messages
        const float RefreshInterval = 1f; // Discovery cadence: never per frame.
        long lastRecordedFrame = -1;

        internal void SetStartMessage(string message)
        {
            lastStartMessage = message ?? "";
            // Logged only when verbose logging is on in the RCCP settings
            if (RCCP_Settings.Instance != null && RCCP_Settings.Instance.verboseLog && lastStartMessage.Length > 0)
                Debug.Log("RCCP_ReplayDirector: " + lastStartMessage);
        }

        #endregion

        #region Post-replay restore

        internal void AfterReplayDamageRestore() { worldState.RestorePartKinematics(); worldState.RefreshIsolation(Capture); }

        /// <summary>Participant-part test for the impact travel scan.</summary>
        internal bool IsParticipantPart(UnityEngine.Rigidbody rb) { return worldState != null && worldState.IsParticipantPart(rb); }

        /// <summary>Copies the Rigidbodies the replay holds frozen into the list.</summary>
        internal void CopyFrozenBodies(System.Collections.Generic.List<UnityEngine.Rigidbody> into) { worldState.CopyFrozenBodies(into); }

        /// <summary>
        /// Jumps the replay to the given time in seconds from the start of the replay window.
        /// </summary>
        public void Seek(float seconds)
        {
            if (State != ReplayState.Replaying || Buffer == null) return;

            // Seconds round to the nearest frame from the window start: 2.01 s at a 0.02 s step is
            // frame start+101. Range checks are left to SeekTo.
            long frame = playback.WindowStart + (long)System.Math.Round(seconds / Buffer.StepSeconds);
            playback.SeekTo(frame);
            ResetReplayWheels();
            Physics.SyncTransforms();   // re-sync colliders after kinematic moves
            cameraDirector.ForceCameraUpdate(); // snap the camera to the sought frame
            RaiseStateChanged();
        }

        #endregion

        #region Camera director surface

        /// <summary>
        /// Selects a shot: Auto, TV, Chase, Orbit, Free, Hood, Impact, Top or Cinematic.
        /// </summary>
        public void SelectShot(ReplayShot shot)
        {
            if (State != ReplayState.Replaying) return;
            cameraDirector.SelectShot(shot);
            RaiseStateChanged();
        }

        /// <summary>True when the camera director can use the shot in the running replay.</summary>
        public bool IsShotAvailable(ReplayShot shot)
        {
            return State == ReplayState.Replaying && cameraDirector.IsShotAvailable(shot);
        }

        /// <summary>
        /// Shot the player selected. Auto outside a replay.
        /// </summary>
        public ReplayShot SelectedShot { get { return State == ReplayState.Replaying ? cameraDirector.SelectedShot : ReplayShot.Auto; } }

        /// <summary>
        /// Shot the camera shows now: the selected shot, or the Auto shot's current cut. Auto outside a replay.
        /// </summary>
        public ReplayShot ActiveShot { get { return State == ReplayState.Replaying ? cameraDirector.ActiveShot : ReplayShot.Auto; } }

        /// <summary>
        /// Vehicle the chase and orbit cameras follow: the focus slot, or -1 outside a replay.
        /// </summary>
        public int FocusSlot
        {
            get
            {
                if (State != ReplayState.Replaying) return -1;
                int slot = cameraDirector != null ? cameraDirector.FocusSlot : -1;
                return slot >= 0 ? slot : playback.FocusSlot;
            }
        }

        /// <summary>
        /// Vehicle the chase and orbit cameras follow, or null outside a replay.
        /// </summary>
        public RCCP_CarController FocusVehicle { get { return State == ReplayState.Replaying ? playback.SlotVehicle(FocusSlot) : null; } }

        /// <summary>Focuses the next vehicle. Available in replays only.</summary>
        public void FocusNext() { if (State != ReplayState.Replaying) return; cameraDirector.FocusNext(); RaiseStateChanged(); }

        /// <summary>Focuses the previous vehicle. Available in replays only.</summary>
        public void FocusPrevious() { if (State != ReplayState.Replaying) return; cameraDirector.FocusPrevious(); RaiseStateChanged(); }

        /// <summary>Adds orbit input while the Orbit shot is active. deltaPixels: mouse movement this client frame; zoomDelta: positive = closer.</summary>
        public void OrbitInput(Vector2 deltaPixels, float zoomDelta) { if (State == ReplayState.Replaying) cameraDirector.OrbitInput(deltaPixels, zoomDelta); }

        /// <summary>Adds free-camera input while the Free shot is active. move: camera-local translation, right/up/forward; look: mouse movement this frame.</summary>
        public void FreeInput(Vector3 move, Vector2 look) { if (State == ReplayState.Replaying) cameraDirector.FreeInput(move, look); }

        internal RCCP_ReplayCameraDirector CameraDirector { get { return cameraDirector; } } // Drawer access to the shot selection fields

        #endregion

        #region Clips

        /// <summary>
        /// The replay window as a clip: during playback the open window, otherwise from the newest cut to now. Null with an error.
        /// </summary>
        public RCCP_ReplayClip CaptureClip(string clipName, out string error)
        {
            error = "";
            if (Buffer == null || Capture == null || Buffer.Count == 0) { error = "Nothing has been recorded yet."; return null; }

            long start, end;
            if (State == ReplayState.Replaying) { start = playback.WindowStart; end = playback.WindowEnd; }
            else
            {
                // From the newest cut to now, starting no earlier than the player vehicle joined the recording
                end = Buffer.NewestFrame;
                start = Buffer.OldestFrame;
                // Walks back from the newest frame to the most recent cut; the oldest frame itself
                // is never tested, so with no cut the clip starts at the oldest frame.
                for (long f = end; f > start; f--) if (Buffer.IsCut(f)) { start = f; break; }

                RCCP_CarController focus = sceneManager != null ? sceneManager.activePlayerVehicle : null;
                int focusSlot = focus != null ? Capture.SlotOf(focus) : -1;
                long focusJoin = focusSlot >= 0 ? Capture.SlotFirstFrame(focusSlot) : -1;
                // Starts at the player's join if it is later, clamped to end; a join after end
                // gives a zero-length window, which the length check below refuses.
                if (focusJoin > start) start = focusJoin > end ? end : focusJoin;
            }

            float seconds = (end - start) * Buffer.StepSeconds;
            if (seconds < MinWindowSeconds) { error = "Less than " + MinWindowSeconds + " second has been recorded since the last cut or player vehicle change (" + seconds.ToString("F2") + " s)."; return null; }

            RCCP_ReplayClip clip = RCCP_ReplayClipIO.FromBuffer(Buffer, Capture, start, end, clipName);
            if (clip == null) error = "No recorded vehicle is present in the replay window.";
            return clip;
        }

        /// <summary>Converts the current or last replay window to a clip and writes it to the clip folder. False with a logged result when there is nothing to save.</summary>
        public bool SaveClip(string clipName)
        {
            string path, error;
            if (SaveClip(clipName, out path, out error)) return true;
            Debug.LogWarning("RCCP_ReplayDirector: the replay clip was not saved. " + error);
            return false;
        }

        /// <summary>Same as SaveClip, with the file path and the failure reason in out parameters. Returns false when there is nothing to save.</summary>
        public bool SaveClip(string clipName, out string path, out string error)
        {
            path = null;
            RCCP_ReplayClip clip = CaptureClip(clipName, out error);
            if (clip == null) return false;
            if (!RCCP_ReplayClipIO.Save(clip, out path, out error)) return false;
            if (RCCP_Settings.Instance != null && RCCP_Settings.Instance.verboseLog)
                Debug.Log("RCCP_ReplayDirector: saved replay clip '" + clip.name + "' (" + clip.Seconds.ToString("F1") + " s, " + clip.VehicleCount + " vehicles) to " + path);
            return true;
        }

        /// <summary>
        /// Starts playback of a clip through the same playback machinery as the live replay. Vehicles are matched by recorded name (scene first, then clipVehiclePrefabs, unmatched slots skipped).
        /// </summary>
        public RCCP_ReplayStartResult PlayClip(RCCP_ReplayClip clip)
        {
            lastStartMessage = "";
            if (IsActive || State == ReplayState.Replaying) return Fail(RCCP_ReplayStartResult.AlreadyActive, "A replay is already running.");
            if (Current != this) return Fail(RCCP_ReplayStartResult.Failed, NotCurrentMessage);
            if (RCCP_PhotoMode.IsActive) return Fail(RCCP_ReplayStartResult.PhotoModeActive, "Exit photo mode first.");
            if (IsMultiplayerSession()) return Fail(RCCP_ReplayStartResult.Multiplayer, "Replays are not available in multiplayer sessions.");

            string error;
            if (!RCCP_ReplayClipIO.Validate(clip, out error)) return Fail(RCCP_ReplayStartResult.Failed, "The clip cannot be played: " + error + ".");
            if (clip.Seconds < MinWindowSeconds) return Fail(RCCP_ReplayStartResult.BufferTooShort, "The clip is shorter than " + MinWindowSeconds + " second (" + clip.Seconds.ToString("F2") + " s).");
            if (sceneManager == null) sceneManager = RCCP_Singleton<RCCP_SceneManager>.Instance;

            // Vehicles match by recorded name and poses are world positions, so warn when the clip comes from another scene (the clip still plays)
            string activeSceneName = SceneManager.GetActiveScene().name;
            if (!string.IsNullOrEmpty(clip.sceneName) && clip.sceneName != activeSceneName)
                Debug.LogWarning("RCCP_ReplayDirector: the clip '" + clip.name + "' was recorded in scene '" + clip.sceneName + "' and is playing in '" + activeSceneName + "'. Its poses are world positions, so it may not line up with this scene.");

            string skipped = "";
            RCCP_ReplayCapture preparedCapture = null;
            try
            {
                RCCP_CarController[] slots = MatchClipVehicles(clip, out skipped);

                bool anyMatched = false;
                for (int i = 0; i < slots.Length; i++) if (slots[i] != null) anyMatched = true;
                if (!anyMatched)
                {
                    DestroySpawnedForClip();
                    return Fail(RCCP_ReplayStartResult.Failed, "None of the clip's vehicles (" + string.Join(", ", clip.vehicleNames) + ") is in the scene or in Clip Vehicle Prefabs.");
                }

                RCCP_ReplayBuffer clipBuffer = RCCP_ReplayClipIO.ToBuffer(clip);
                preparedCapture = new RCCP_ReplayCapture(this, clipBuffer);
                preparedCapture.OverrideSlots(slots);
                preparedCapture.OverrideProps(ResolveClipProps(clip));
                RCCP_ReplayPlayback clipPlayback = new RCCP_ReplayPlayback(this, clipBuffer, preparedCapture);
                clipPlayback.ClipMode = true;
                clipPlayback.FrameScale = ClipFrameScale(clip.fixedDeltaTime);

                // The live buffer, capture and playback are kept, then swapped for the clip ones;
                // StartReplay and the rest of the director then use the clip set. EndClip swaps
                // them back.
                ownBuffer = Buffer;
                ownCapture = Capture;
                ownPlayback = playback;
                Buffer = clipBuffer;
                Capture = preparedCapture;
                playback = clipPlayback;
                clipCapture = preparedCapture;
                worldState.SetTransientVehicles(spawnedForClip);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                // clipCapture is set only after the swap, so it tells a swapped state, undone by
                // EndClip, from a partly prepared one, undone here.
                if (clipCapture != null) EndClip();
                else
                {
                    if (preparedCapture != null) preparedCapture.Dispose();
                    DestroySpawnedForClip();
                }
                return Fail(RCCP_ReplayStartResult.Failed, "The clip could not be prepared: " + e.Message);
            }

            RCCP_ReplayStartResult result = StartReplay();
            if (result != RCCP_ReplayStartResult.Started)
            {
                // EndClip does not change lastStartMessage here; the refusal text is copied and
                // set again so it is still reported.
                string startMessage = lastStartMessage;
                EndClip();
                lastStartMessage = startMessage;
                return result;
            }

            if (skipped.Length > 0)
                lastStartMessage = (lastStartMessage.Length > 0 ? lastStartMessage + " " : "") + ("Skipped (not in the scene, no matching Clip Vehicle Prefab): " + skipped + ".");
            return result;
        }

        /// <summary>
        /// One candidate per clip slot: live vehicle, else spawned from the prefab list. 'skipped' lists recorded names with neither.
        /// </summary>
        RCCP_CarController[] MatchClipVehicles(RCCP_ReplayClip clip, out string skipped)
        {
            int count = clip.VehicleCount;
            RCCP_CarController[] matched = new RCCP_CarController[count];
            System.Collections.Generic.List<RCCP_CarController> liveVehicles = sceneManager != null ? sceneManager.allVehicles : null;
            RCCP_CarController activeVehicle = sceneManager != null ? sceneManager.activePlayerVehicle : null;

            System.Text.StringBuilder missing = new System.Text.StringBuilder();
            spawnedForClip.Clear();

            for (int i = 0; i < count; i++)
            {
                string wanted = RCCP_ReplayClipIO.BaseName(clip.vehicleNames[i]);
                RCCP_CarController candidate = null;

                // Live-scene match first
                if (liveVehicles != null)
                    for (int j = 0; j < liveVehicles.Count && candidate == null; j++)
                        if (IsClipCandidate(liveVehicles[j], wanted, matched, i)) candidate = liveVehicles[j];
                // The active player vehicle is tested after the list, so it can match even when it
                // is not in allVehicles.
                if (candidate == null && IsClipCandidate(activeVehicle, wanted, matched, i)) candidate = activeVehicle;

                // Prefab fallback, spawned at the slot's first-frame pose
                if (candidate == null)
                {
                    RCCP_CarController prefab = FindClipPrefab(wanted);
                    if (prefab != null)
                    {
                        // Clip frames are stored frame-major: frame f, slot i is at f * count + i.
                        // With 3 slots, slot 1 at first frame 10 reads entry 31.
                        RCCP_ReplayVehicleFrame first = clip.vehicleFrames[clip.vehicleFirstFrame[i] * count + i];
                        candidate = RCCP.SpawnRCC(prefab, first.position, first.rotation, false, false, true);
                        if (candidate != null) spawnedForClip.Add(candidate);
                    }
                }

                if (candidate == null)
                {
                    Debug.LogWarning("RCCP_ReplayDirector: the clip's vehicle '" + clip.vehicleNames[i] + "' is skipped — no live vehicle of that name is in the scene and no Clip Vehicle Prefab is named after it. Add its prefab to the director's Saved Clips > Clip Vehicle Prefabs to spawn it.");
                    missing.Append(missing.Length > 0 ? ", " : "").Append(clip.vehicleNames[i]);
                }
                matched[i] = candidate;
            }

            skipped = missing.ToString();
            return matched;
        }

        static bool IsClipCandidate(RCCP_CarController car, string wantedBaseName, RCCP_CarController[] matched, int matchedCount)
        {
            if (car == null || !car.isActiveAndEnabled || car.Rigid == null) return false;
            // Only slots before this one are checked, since later entries of matched are still
            // null.
            for (int i = 0; i < matchedCount; i++) if (matched[i] == car) return false; // Distinct slots: the same vehicle never serves two recorded slots
            return RCCP_ReplayClipIO.BaseName(car.name) == wantedBaseName;
        }

        /// <summary>
        /// Finds the prefab in clipVehiclePrefabs with the wanted base name, or null.
        /// </summary>
        RCCP_CarController FindClipPrefab(string wantedBaseName)
        {
            if (clipVehiclePrefabs == null) return null;
            for (int i = 0; i < clipVehiclePrefabs.Count; i++)
            {
                RCCP_CarController prefab = clipVehiclePrefabs[i];
                if (prefab != null && RCCP_ReplayClipIO.BaseName(prefab.name) == wantedBaseName)
                    return prefab;
            }

            return null;
        }

        /// <summary>
        /// Scene props the clip drives, one per recorded prop path; null where no usable loose Rigidbody is found, so that prop stays where it is.
        /// </summary>
        static Rigidbody[] ResolveClipProps(RCCP_ReplayClip clip)
        {
            int count = clip.PropCount;
            Rigidbody[] resolved = new Rigidbody[count];
            System.Text.StringBuilder missing = new System.Text.StringBuilder();
            int unresolved = 0;

            for (int i = 0; i < count; i++)
            {
                string path = clip.propPaths[i];
                // A leading slash makes GameObject.Find search from the scene root, so the stored
                // path is matched as a full hierarchy path.
                GameObject found = string.IsNullOrEmpty(path) ? null : GameObject.Find("/" + path);
                Rigidbody rb = null;
                if (found != null && found.TryGetComponent<Rigidbody>(out rb))
                {
                    // Kinematic bodies, vehicle parts and a body already used for an earlier path
                    // are left unresolved.
                    if (rb.isKinematic || rb.GetComponentInParent<RCCP_CarController>() != null || System.Array.IndexOf(resolved, rb) >= 0)
                        rb = null; // Kinematic bodies, vehicle parts and duplicates are not used
                }

                if (rb == null)
                {
                    // At most five missing paths are listed; the count still covers all of them.
                    if (unresolved < 5) missing.Append(unresolved > 0 ? ", " : "").Append(path);
                    unresolved++;
                }

                resolved[i] = rb;
            }

            if (unresolved > 0)
                Debug.LogWarning("RCCP_ReplayDirector: " + unresolved + " of the clip's " + count + " props are not in the scene as loose Rigidbodies and stay where they are: " + missing + (unresolved > 5 ? ", …" : "") + ".");

            return resolved;
        }

        /// <summary>
        /// Clip playback pacing factor: the automatic scale for a step other than the resolved base fixed step, or 1.
        /// </summary>
        static float ClipFrameScale(float clipStep)
        {
            float baseFixed = ResolveBaseFixedDeltaTime();
            if (!(clipStep > 0f) || !(baseFixed > 0f)) return 1f;
            // Factor is the base step over the clip step: base 0.02 and clip 0.01 gives 2. Within
            // 1e-4 of 1 it counts as 1; a zero or NaN step gives 1.
            float factor = baseFixed / clipStep;
            return Mathf.Abs(factor - 1f) < 1e-4f ? 1f : factor;
        }

        void EndClip()
        {
            if (clipCapture == null) return;

            Buffer = ownBuffer;
            Capture = ownCapture;
            playback = ownPlayback;
            ownBuffer = null;
            ownCapture = null;
            ownPlayback = null;
            clipCapture.Dispose();
            clipCapture = null;
            worldState.SetTransientVehicles(null);
            DestroySpawnedForClip();
        }

        void DestroySpawnedForClip()
        {
            for (int i = 0; i < spawnedForClip.Count; i++)
            {
                RCCP_CarController car = spawnedForClip[i];
                if (car == null) continue;

                // Deactivate first so the vehicle leaves the scene at once, then queue its removal
                car.gameObject.SetActive(false);
                Destroy(car.gameObject);
            }

            spawnedForClip.Clear();
        }

        static void ExitScenePhotoModes()
        {
            // Only instances in a scene, never assets.
            RCCP_PhotoMode[] modes = FindObjectsByType<RCCP_PhotoMode>(FindObjectsInactive.Include);
            // FindObjectsByType also returns inactive instances; the scene check keeps only
            // objects in a scene.
            for (int i = 0; i < modes.Length; i++) if (modes[i] != null && modes[i].gameObject.scene.IsValid()) modes[i].ExitPhotoMode();
        }

        internal bool HasDamageSnapshotFor(RCCP_CarController car) { return Capture != null && Capture.HasSnapshotFor(car); }

        internal void NotifyReachedEnd() { SetPaused(true); }

        /// <summary>Warnings the replay code logged (prefixed "RCCP_ReplayDirector:") while this director was enabled.</summary>
        public long WarningCount { get; private set; }

        /// <summary>The last of those warnings, or empty.</summary>
        public string LastWarning { get; private set; } = "";

        /// <summary>Frames in the buffer now.</summary>
        public int storedFrameCount { get { return Buffer != null ? Buffer.Count : 0; } }

        /// <summary>Broken-part effects on the vehicles of the last replay: they follow the replay's time, held while it is paused.</summary>
        public int BrokenPartsMadeOfflineLastStart { get; private set; }

        /// <summary>Of those, the ones on vehicles with no damage snapshot yet, which show their live damage during the replay.</summary>
        public int BrokenPartsConversionDeferredByLastStart { get; private set; }

        void OnLogMessage(string condition, string stackTrace, LogType type)
        {
            if (type != LogType.Warning || condition == null || !condition.StartsWith("RCCP_ReplayDirector:", StringComparison.Ordinal)) return;
            WarningCount++;
            LastWarning = condition;
        }

        void CountBrokenPartEffects()
        {
            BrokenPartsMadeOfflineLastStart = 0;
            BrokenPartsConversionDeferredByLastStart = 0;
            for (int i = 0; i < Capture.Slots.Length; i++)
            {
                RCCP_CarController car = Capture.Slots[i];
                if (car == null || car.BrokenPartEffect == null) continue;
                BrokenPartsMadeOfflineLastStart++;
                if (!Capture.HasSnapshotFor(car)) BrokenPartsConversionDeferredByLastStart++;
            }
        }

        /// <summary>
        /// Steps the history back by the given number of frames, one frame per rendered frame (a replay opens at the
        /// current moment first when none runs), then drives on from there as a resume does. It yields once per frame,
        /// as the paused replay takes no physics steps.
        /// </summary>
        public System.Collections.IEnumerator StepBackward(int steps)
        {
            if (State != ReplayState.Replaying)
            {
                if (StartReplay() != RCCP_ReplayStartResult.Started) yield break;
                Seek(TimelineLength);
            }

            SetPaused(true);
            long target = Math.Max(playback.WindowStart, playback.Frame - steps);
            while (State == ReplayState.Replaying && playback.Frame > target)
            {
                playback.SeekTo(playback.Frame - 1);
                ResetReplayWheels();
                Physics.SyncTransforms();
                yield return null;
            }

            if (State == ReplayState.Replaying && !ResumeFromReplay()) StopReplay();
        }

        /// <summary>
        /// At the start, rewind ends first, so the pause holds; while rewinding the replay keeps
        /// stepping.
        /// </summary>
        internal void NotifyReachedStart() { SetRewinding(false); SetPaused(true); }

        #endregion

        readonly List<RCCP_CarController> spawnedForClip = new List<RCCP_CarController>(4);

        public enum ReplayShot
        {
            Auto = 0,
            TV = 1,
            Chase = 2,
            Orbit = 3,
            Free = 4,
            Hood = 5,
            Impact = 6,
            Top = 7,
            Cinematic = 8,
        }

        public enum ReplayState
        {
            Recording = 0,
            Replaying = 1,
            Idle = Recording,
        }
    }
}
