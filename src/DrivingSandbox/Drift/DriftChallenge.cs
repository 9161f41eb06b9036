/*
 * Measures one vehicle's drift run. StartRun checks the setup, takes the vehicle's Rigidbody and
 * starts a DriftRun with the settings' timing and combo values. FixedUpdate then feeds that run
 * the vehicle-local sideways and forward velocity on each physics step until its time ends. At the
 * end, the whole-point score is compared with a best score loaded from PlayerPrefs under a key
 * built from the settings' PersonalBestId, saved if beaten, and the finish event fires. ResetRun
 * clears the run and the per-run flags on every start, on disable, and whenever the setup becomes
 * unusable mid-run.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace QualeVo.DrivingSandbox.Drift
{
    [DisallowMultipleComponent]
    [AddComponentMenu("BoneCracker Games/Driving Sandbox/Drift/Drift Challenge")]
    public sealed class DriftChallenge : MonoBehaviour
    {
        [Header("Vehicle"), SerializeField, Tooltip("The vehicle to measure in this scene.")]
        RCCP_CarController vehicle;
        [Header("Rules"), SerializeField, Tooltip("The duration, speed and angle limits used for scoring.")]
        DriftSettings settings;
        [Header("Events"), SerializeField, Tooltip("Called once when the run time ends. Read Score, BestScore and NewPersonalBest here.")]
        UnityEvent onRunFinished = new();
        [SerializeField, Tooltip("Start a run when the scene starts.")]
        bool startOnPlay;

        /// <summary>
        /// Joined with the trimmed PersonalBestId to form the PlayerPrefs key. A blank id gives no
        /// key, and the best score then lives only in memory.
        /// </summary>
        const string PrefsPrefix = "QualeVo.DrivingSandbox.Drift.Best.";
        readonly DriftRun run = new();
        Rigidbody body;
        bool finished;
        string bestScoreKey;

        /// <summary>
        /// Assigning a vehicle resets the run at once, so a running run never keeps the previous
        /// vehicle's Rigidbody.
        /// </summary>
        public RCCP_CarController Vehicle { get => vehicle; set { vehicle = value; ResetRun(); } }
        public float Score => run.Score;
        public float Combo => run.Combo;
        public int BestScore { get; private set; }
        public bool NewPersonalBest { get; private set; }
        public float RemainingSeconds => run.RemainingSeconds;
        public bool IsRunning => run.IsRunning;
        public bool Finished => finished;
        public UnityEvent OnRunFinished => onRunFinished;
        internal DriftFeedback Feedback => run.Feedback;
        /// <summary>
        /// Clamped before truncation: 1234.9 points becomes 1234, and a score above int.MaxValue
        /// saturates instead of overflowing.
        /// </summary>
        internal int ScorePoints => (int)Math.Min((double)run.Score, int.MaxValue);

        /// <summary>
        /// Incremented on every ResetRun, so a value captured earlier no longer matches once the
        /// run has been reset or restarted.
        /// </summary>
        internal uint RunVersion { get; private set; }

        void Start()
        {
            // The run is reset first so that it holds the configured duration before anything
            // reads RemainingSeconds.
            ResetRun();
            LoadBestScore();
            if (startOnPlay) StartRun();
        }

        // begin again after the run time has ended
        public void StartRun()
        {
            // Resetting before the checks means a failed setup leaves a stopped run rather than a
            // half-started one.
            ResetRun();
            LoadBestScore();
            string problem = SetupProblem();
            if (problem != null) { Debug.LogWarning("Drift Challenge on '" + name + "': " + problem, this); return; }
            body = vehicle.Rigid;
            run.Start(settings.Duration, settings.PointsPerSecond, settings.ComboStep, settings.MaxCombo, settings.ComboInterval, settings.ComboGrace);
        }

        public void ResetRun()
        {
            RunVersion++;
            finished = false;
            NewPersonalBest = false;
            body = null;
            // With settings missing or invalid, the idle run shows zero remaining time.
            run.Reset(settings && settings.HasValidLimits ? settings.Duration : 0);
        }

        string SetupProblem()
        {
            if (!vehicle) return "Vehicle is not assigned. Drag the RCCP vehicle from the Hierarchy to Vehicle.";
            if (!vehicle.gameObject.scene.IsValid()) return "Vehicle refers to a prefab asset. Drag the vehicle from the Hierarchy.";
            if (!vehicle.Rigid) return "Vehicle has no Rigidbody. Assign an RCCP vehicle with a Rigidbody.";
            if (!settings) return "Settings is not assigned. Assign a Drift Settings asset, for example Drift Pilot Settings.";
            if (!settings.HasValidLimits || !settings.HasValidScoring) return "Settings '" + settings.name + "' has invalid values. Set Maximum Angle above Minimum Angle and use finite values.";
            return null;
        }

        void OnDisable() => ResetRun();

        void FixedUpdate()
        {
            if (!run.IsRunning) return;
            // A vehicle, body or settings lost or made invalid mid-run resets the run instead of
            // stepping with stale references.
            if (!vehicle || !body || !settings || !settings.HasValidLimits) { ResetRun(); return; }
            // Step is skipped during a replay, so replayed motion scores nothing.
            if (RCCP.IsReplayActive) return;
            // x is the sideways speed and z the forward speed, both in the vehicle's own frame.
            Vector3 localVelocity = vehicle.transform.InverseTransformDirection(body.linearVelocity);
            run.Step(localVelocity.x, localVelocity.z, vehicle.IsGrounded, Time.fixedDeltaTime,
                     settings.MinimumSpeedKph, settings.MinimumAngle, settings.MaximumAngle);
            // Once the run stops, the early return skips later steps, so this branch and the event
            // run a single time per run.
            finished = !run.IsRunning;
            if (finished) { RecordBestScore(); onRunFinished.Invoke(); }
        }

        // stored in PlayerPrefs under the score id, so one scene can keep several different records
        void LoadBestScore()
        {
            string id = settings ? settings.PersonalBestId : null;
            string key = string.IsNullOrWhiteSpace(id) ? null : PrefsPrefix + id.Trim();
            // A different key drops the in-memory best, so a record never carries over from one id
            // to another.
            if (bestScoreKey != key) { bestScoreKey = key; BestScore = 0; }
            ReadSavedBestScore();
        }

        // a record written by a previous session
        void ReadSavedBestScore()
        {
            // GetInt gives 0 for a missing key; Max keeps a higher in-memory best.
            if (bestScoreKey != null) BestScore = Mathf.Max(BestScore, PlayerPrefs.GetInt(bestScoreKey));
        }

        // only pilots who set up a score id keep records between sessions
        void RecordBestScore()
        {
            // Re-reading first keeps a higher value written to the same key since loading from
            // being overwritten.
            ReadSavedBestScore();
            int rounded = ScorePoints;
            // A tie is not a record and leaves NewPersonalBest false.
            if (rounded <= BestScore) return;
            BestScore = rounded;
            NewPersonalBest = true;
            if (bestScoreKey == null) return;
            // If writing fails, the in-memory best and the flag still hold the new record.
            try { PlayerPrefs.SetInt(bestScoreKey, rounded); PlayerPrefs.Save(); }
            catch (PlayerPrefsException e) { Debug.LogWarning("Could not save the Drift personal best. " + e.Message, this); }
        }
    }
}
