/*
 * Shows a TimedStageChallenge's clock and next target as UI Text and restarts the stage on Retry.
 * Update polls the challenge every frame but rewrites text only when the displayed millisecond,
 * state or checkpoint count changes. It forwards the outcome to an optional notification banner at
 * the same moment. Retry can move the vehicle to a spawn pose and then rearms the challenge.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualeVo.DrivingSandbox.TimedStage
{
    /// <summary>
    /// Plain Text clocks and retry.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("BoneCracker Games/Driving Sandbox/Timed Stage/Timed Stage HUD")]
    public sealed class TimedStageHUD : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        [Tooltip("The stage to display.")]
        private TimedStageChallenge challenge;

        [SerializeField]
        [Tooltip("Optional banner for the task result.")]
        private SandboxTaskNotification resultNotification;

        [Header("UI")]
        [SerializeField]
        [Tooltip("Text that displays the elapsed time.")]
        private Text timeText;

        [SerializeField]
        [Tooltip("Text that displays the next gate or stage result.")]
        private Text statusText;

        [Header("Retry")]
        [SerializeField]
        [Tooltip("Optional world pose for the vehicle when Retry is selected.")]
        private Transform retrySpawn;

        /// <summary>
        /// The -1 starting values match no real reading, so the first Update always writes both
        /// texts.
        /// </summary>
        private int displayedMilliseconds = -1;
        private StageState displayedState = (StageState)(-1);
        private int displayedPassed = -1;

        private void Start()
        {
            if (!EventSystem.current)
            {
                Debug.LogWarning("Timed Stage HUD on '" + name + "': the scene has no EventSystem, so the HUD buttons do not respond. Add GameObject > UI > Event System.", this);
            }
        }

        private void Awake()
        {
            if (!challenge)
            {
                Debug.LogWarning("Timed Stage HUD on '" + name + "': Challenge is not assigned. Drag the Timed Stage from the Hierarchy to Challenge.", this);
                if (statusText)
                {
                    // Update returns early without a challenge, so this message stays on screen.
                    statusText.text = "ASSIGN THE CHALLENGE ON THIS HUD";
                }
            }
            if (!timeText)
            {
                Debug.LogWarning("Timed Stage HUD on '" + name + "': Time Text is not assigned. Assign the time Text to Time Text.", this);
            }
            if (!statusText)
            {
                Debug.LogWarning("Timed Stage HUD on '" + name + "': Status Text is not assigned. Assign the status Text to Status Text.", this);
            }
        }

        private void Update()
        {
            if (!challenge || !timeText || !statusText)
            {
                return;
            }
            // The value is floored, so 83.4567 s becomes 83456 ms and is shown as 01:23.456 below.
            // Minutes are not wrapped at 60.
            int milliseconds = Mathf.FloorToInt(challenge.ElapsedSeconds * 1000f);
            if (milliseconds != displayedMilliseconds)
            {
                displayedMilliseconds = milliseconds;
                int minutes = milliseconds / 60000;
                int seconds = (milliseconds / 1000) % 60;
                int ms = milliseconds % 1000;
                timeText.text = string.Format("{0:00}:{1:00}.{2:000}", minutes, seconds, ms);
            }
            StageState state = challenge.State;
            int passed = challenge.CheckpointsPassed;
            if (state != displayedState || passed != displayedPassed)
            {
                displayedState = state;
                displayedPassed = passed;
                // Only a finished stage counts as passed. Every other state, Idle included,
                // reports in progress.
                SandboxTaskNotification.Outcome outcome = state == StageState.Finished
                    ? SandboxTaskNotification.Outcome.Passed
                    : SandboxTaskNotification.Outcome.InProgress;
                if (resultNotification)
                {
                    resultNotification.SetResult(outcome, "Timed stage complete.");
                }
                string status;
                switch (state)
                {
                    case StageState.Waiting:
                        status = "CROSS THE START LINE";
                        break;
                    case StageState.Running:
                        // passed counts checkpoints already crossed, so with 3 checkpoints and 1
                        // passed the next target is checkpoint 2. Once all are passed the target
                        // is the finish.
                        status = passed < challenge.CheckpointCount
                            ? string.Format("NEXT: CHECKPOINT {0}", passed + 1)
                            : "NEXT: FINISH";
                        break;
                    case StageState.Finished:
                        status = "FINISHED  -  SELECT RETRY";
                        break;
                    // Reached for Idle, which covers an invalid vehicle or gate setup as well as a
                    // run dropped mid-stage.
                    default:
                        status = "ASSIGN A VEHICLE AND GATES";
                        break;
                }
                // Rich-text formatting is applied only when the Text accepts markup; otherwise the
                // plain words are shown.
                statusText.text = statusText.supportRichText
                    ? SandboxTaskNotification.FormatStatus(status, outcome)
                    : status;
            }
        }

        /// <summary>
        /// Restarts the vehicle and clock.
        /// </summary>
        public void Retry()
        {
            // Ignored during a replay, so neither the vehicle pose nor the clock changes while it
            // plays.
            if (!challenge || RCCP.IsReplayActive)
            {
                return;
            }
            RCCP_CarController vehicle = challenge.Vehicle;
            if (retrySpawn && vehicle)
            {
                RCCP.Transport(vehicle, retrySpawn.position, retrySpawn.rotation, true);
            }
            // ResetRun also clears the previous sample, so the move to the spawn point is never
            // read as a gate crossing. Without a spawn point the vehicle stays where it is and
            // must cross the start gate again.
            challenge.ResetRun();
        }
    }
}
