/*
 * Polls a DriftChallenge every frame and mirrors its score, combo, remaining time, feedback and
 * personal best into UI Text. It rewrites text only when a shown value differs from the cached
 * "displayed" fields, and it throttles refreshes caused only by score changes. When the challenge
 * reports Finished, it hides the live texts and, if every result-panel reference is set, fades and
 * slides a panel in, counts the score up and pulses the title on a new record. Retry can move the
 * vehicle to retrySpawn before calling StartRun.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualeVo.DrivingSandbox.Drift
{
    /// <summary>Texts displaying a drift run.</summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("BoneCracker Games/Driving Sandbox/Drift/Drift HUD")]
    public sealed class DriftHUD : MonoBehaviour
    {
        /// <summary>
        /// Required: Update returns at once while this or readout is missing.
        /// </summary>
        [Header("References")]
        [SerializeField]
        [Tooltip("The challenge to display.")]
        private DriftChallenge challenge;

        /// <summary>
        /// When set, gets Info while the run is unfinished and Success once it finishes, and is
        /// cleared and re-sent whenever RunVersion changes.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional banner for the task result.")]
        private SandboxTaskNotification resultNotification;

        [Header("UI")]
        [SerializeField]
        [Tooltip("Text that displays score, combo and time.")]
        private Text readout;

        [SerializeField]
        [Tooltip("Optional text that guides the driver before and during the run.")]
        private Text guidance;

        [SerializeField]
        [TextArea]
        [Tooltip("Instructions to show before the first run starts.")]
        private string readyHint = "Select Start Run. Then build speed, steer and tap the handbrake to start a slide.";

        /// <summary>
        /// Reads "Start Run" while the challenge is neither running nor finished, and "Retry"
        /// otherwise.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional label for the Start Run and Retry button.")]
        private Text runButtonLabel;

        /// <summary>
        /// Used only by Retry, and only when the challenge also has a vehicle.
        /// </summary>
        [Header("Retry")]
        [SerializeField]
        [Tooltip("Optional world pose for the vehicle when Start Run or " +
            "Retry is selected. Leave empty to start from the current position.")]
        private Transform retrySpawn;

        [Header("Personal Best")]
        [SerializeField]
        [Tooltip("Compact personal best label shown before and during a run.")]
        private Text bestReadout;

        /// <summary>
        /// The panel is used only when this, resultTitle, resultScore and resultBest are all set
        /// and its transform is a RectTransform; see hasResult.
        /// </summary>
        [Header("Result Panel")]
        [SerializeField]
        [Tooltip("Optional result panel shown when the run ends.")]
        private CanvasGroup resultGroup;

        [SerializeField]
        [Tooltip("Heading that announces a completed run or a new record.")]
        private Text resultTitle;

        [SerializeField]
        [Tooltip("Animated final score.")]
        private Text resultScore;

        [SerializeField]
        [Tooltip("Personal best on the results panel.")]
        private Text resultBest;

        [SerializeField]
        [Tooltip("Heading color for a new personal best.")]
        private Color recordColor = new Color(1f, 0.75f, 0.3f);

        /// <summary>
        /// The panel starts this far below its resting anchored position and eases up to it; 0
        /// gives a fade only.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        [Tooltip("Result reveal travel in this HUD's reference-resolution units.")]
        private float resultSlideDistance = 9f;

        /// <summary>
        /// Fade and slide finish at 0.22 s and the score count at 0.65 s, measured from
        /// BeginResult.
        /// </summary>
        private const float RevealSeconds = 0.22f, CountSeconds = 0.65f;
        /// <summary>
        /// On a record the title pulse runs from 0.42 s to 0.87 s.
        /// </summary>
        private const float PulseStartSeconds = 0.42f, PulseSeconds = 0.45f;
        /// <summary>
        /// Minimum gap in unscaled seconds between readout refreshes that are caused only by score
        /// changes.
        /// </summary>
        private const float ReadoutInterval = 0.1f;

        private float nextReadoutTime;
        /// <summary>
        /// -1 means nothing has been rendered yet, which forces guidance, the button label and the
        /// readout to refresh.
        /// </summary>
        private int displayedScore = -1;
        /// <summary>
        /// -1 makes the first best, even 0, write the label.
        /// </summary>
        private int displayedBest = -1;
        private int displayedResultScore;
        /// <summary>
        /// Compared with challenge.RunVersion each frame so a restarted run is noticed even if it
        /// ends with the same score.
        /// </summary>
        private uint displayedRunVersion;
        private int displayedTime = -1;
        private float displayedCombo = -1f;
        private RectTransform resultRect;
        /// <summary>
        /// Resting anchored position taken in Awake; the slide offsets from it.
        /// </summary>
        private Vector2 resultPosition;
        private Vector3 resultTitleScale;
        /// <summary>
        /// Unscaled time, so the animation still plays when timeScale is 0.
        /// </summary>
        private double resultStartedAt;
        private bool hasResult;
        /// <summary>
        /// Once true, AnimateResult is skipped until BeginResult clears it.
        /// </summary>
        private bool resultSettled;
        private bool displayedFinished, displayedReady;
        private DriftFeedback displayedFeedback;

        private void Start()
        {
            if (!EventSystem.current)
                Debug.LogWarning(
                    $"Drift HUD on '{name}': the scene has no EventSystem, so " +
                    "the HUD buttons do not respond. Add GameObject > UI > Event System.",
                    this);
        }

        /// <summary>
        /// Captures the panel's resting position and title scale before hiding it, so the animation
        /// has base values to return to.
        /// </summary>
        private void Awake()
        {
            if (!challenge)
            {
                Debug.LogWarning(
                    $"Drift HUD on '{name}': Challenge is not assigned. Drag the Drift Challenge " +
                    "from the Hierarchy to Challenge.",
                    this);

                if (guidance)
                    guidance.text = "ASSIGN THE CHALLENGE ON THIS HUD";
            }

            if (!readout)
                Debug.LogWarning(
                    $"Drift HUD on '{name}': Readout is not assigned. Assign the score Text to Readout.",
                    this);

            // The result panel is optional.
            hasResult = resultGroup && resultTitle && resultScore
                && resultBest && resultGroup.transform is RectTransform;

            // Without the full panel, the live texts stay visible at run end, because the block
            // that toggles them also needs hasResult.
            if (!hasResult) return;

            resultRect = (RectTransform)resultGroup.transform;
            resultPosition = resultRect.anchoredPosition;
            resultTitleScale = resultTitle.rectTransform.localScale;
            resultGroup.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (!challenge || !readout) return;

            int score = challenge.ScorePoints;
            // Ceiling shows 0.2 s left as 1, so 0 appears only once no time remains.
            int time = Mathf.CeilToInt(challenge.RemainingSeconds);
            float combo = challenge.Combo;
            bool finished = challenge.Finished;
            bool ready = !challenge.IsRunning && !finished;
            DriftFeedback feedback = challenge.Feedback;

            // Runs before every early return, so the best label updates even when nothing else
            // changed.
            UpdatePersonalBest(challenge.BestScore);

            // A restarted run may finish with the same score, so track the run version.
            bool runChanged = displayedRunVersion != challenge.RunVersion;
            displayedRunVersion = challenge.RunVersion;

            if (resultNotification && (runChanged || finished != displayedFinished))
            {
                // Clearing first keeps a new run's banner from stacking on the previous one.
                if (runChanged)
                    resultNotification.Clear();

                resultNotification.SetResult(
                    finished ? SandboxTaskNotification.Outcome.Success
                        : SandboxTaskNotification.Outcome.Info,
                    "Drift run complete.");
            }

            // Also entered when a new run finished before this HUD saw it unfinished; the panel
            // animation then restarts.
            if (hasResult
                && (finished != displayedFinished || (finished && runChanged)))
            {
                resultGroup.gameObject.SetActive(finished);
                readout.enabled = !finished;

                if (guidance)
                    guidance.enabled = !finished;

                if (bestReadout)
                    bestReadout.enabled = !finished;

                if (finished)
                    BeginResult();
            }

            // Runs every frame until the end state is reached.
            if (hasResult && finished && !resultSettled)
                AnimateResult(score);

            // displayedFinished and the other cached fields are written only below, but any change
            // here bypasses both early returns, so they stay in step with the challenge.
            bool guidanceChanged = displayedScore < 0 || ready != displayedReady
                || finished != displayedFinished || feedback != displayedFeedback;

            if (guidance && guidanceChanged)
            {
                guidance.text = ready
                    ? readyHint
                    : finished ? "Select Retry for another run." : DrivingHint(feedback);
            }

            if (runButtonLabel && (displayedScore < 0 || ready != displayedReady))
                runButtonLabel.text = ready ? "Start Run" : "Retry";

            if (score == displayedScore && time == displayedTime
                && combo == displayedCombo && !guidanceChanged)
                return;

            // Guidance changes remain immediate; only frequent scoring uses this cap.
            if (!guidanceChanged && time == displayedTime && combo == displayedCombo
                && Time.unscaledTime < nextReadoutTime)
                return;

            nextReadoutTime = Time.unscaledTime + ReadoutInterval;

            displayedScore = score;
            displayedTime = time;
            displayedCombo = combo;
            displayedFinished = finished;
            displayedReady = ready;
            displayedFeedback = feedback;

            // In an English culture, score 1234, combo 1.25 and 7 s give "1,234 PTS   ×1.25
            // 07s"; combo 2 shows as "×2".
            string status = finished
                ? string.Format("RUN COMPLETE   {0:N0} PTS", score)
                : string.Format("{0:N0} PTS   ×{1:0.##}   {2:00}s", score, combo, time);

            // The coloured wrapper is applied only when the Text supports rich text.
            readout.text = finished && readout.supportRichText
                ? SandboxTaskNotification.FormatStatus(status,
                    SandboxTaskNotification.Outcome.Success)
                : status;
        }

        private void UpdatePersonalBest(int best)
        {
            if (!bestReadout || best == displayedBest) return;

            displayedBest = best;
            // A best of 0 or less shows a dash instead of a number.
            bestReadout.text = best > 0
                ? string.Format("BEST  {0:N0} PTS", best)
                : "BEST  —";
        }

        /// <summary>
        /// Resetting displayedResultScore to -1 makes the first animated frame write the score text
        /// even when the count starts at 0.
        /// </summary>
        private void BeginResult()
        {
            resultStartedAt = Time.unscaledTimeAsDouble;
            resultSettled = false;
            displayedResultScore = -1;

            bool record = challenge.NewPersonalBest;
            resultTitle.text = record ? "NEW PERSONAL BEST" : "RUN COMPLETE";
            resultTitle.color = record
                ? recordColor
                : SandboxTaskNotification.SuccessColor;

            resultBest.text = challenge.BestScore > 0
                ? string.Format("{0:N0}", challenge.BestScore)
                : "—";
        }

        /// <summary>
        /// With the defaults at 0.11 s, reveal is 0.5, so alpha is 1-0.25=0.75 and the panel sits
        /// 9×0.25=2.25 units low. At 0.325 s, count is 0.5, so a score of 1000 shows
        /// (int)(1000×0.875)=875.
        /// </summary>
        private void AnimateResult(int score)
        {
            float sinceSeconds = (float)(Time.unscaledTimeAsDouble - resultStartedAt);

            // Ease-out reveal and ease-out score count.
            float reveal = Mathf.Clamp01(sinceSeconds / RevealSeconds);
            float revealEase = 1f - (1f - reveal) * (1f - reveal);

            resultGroup.alpha = revealEase;
            resultRect.anchoredPosition = resultPosition
                + Vector2.down * (resultSlideDistance * (1f - revealEase));

            float count = 1f - Mathf.Clamp01(sinceSeconds / CountSeconds);
            // The cubic term makes the count rise fast and slow near the end; the int cast
            // truncates, and once 0.65 s have passed count is 0, so the exact score shows.
            int displayed = (int)(score * (1d - (double)count * count * count));

            if (displayed != displayedResultScore)
            {
                displayedResultScore = displayed;
                resultScore.text = $"{displayed:N0}";
            }

            // A single accent pulse follows the total without repeating.
            float pulse = 0f;

            if (challenge.NewPersonalBest
                && sinceSeconds > PulseStartSeconds
                && sinceSeconds < PulseStartSeconds + PulseSeconds)
            {
                // Rises from 0 to 1 at 0.645 s and back to 0, scaling the title up to 1.08 times
                // its base.
                pulse = Mathf.Sin(Mathf.PI * (sinceSeconds - PulseStartSeconds) / PulseSeconds);
            }

            resultTitle.rectTransform.localScale = resultTitleScale * (1f + 0.08f * pulse);

            // Both times exceed RevealSeconds. On the settling frame count is 0, the pulse is 0
            // and the reveal is 1, so the final pose is exact.
            float settleSeconds = challenge.NewPersonalBest
                ? PulseStartSeconds + PulseSeconds : CountSeconds;

            resultSettled = sinceSeconds >= settleSeconds;
        }

        /// <summary>
        /// Covers SpeedTooLow and any other value in the default branch.
        /// </summary>
        private static string DrivingHint(DriftFeedback feedback)
        {
            switch (feedback)
            {
                case DriftFeedback.Scoring: return "Drift scoring. Hold the slide to build your combo.";
                case DriftFeedback.AngleTooShallow: return "Increase the slide. Steer and briefly tap Space.";
                case DriftFeedback.AngleTooWide: return "Reduce the slide angle. Countersteer to recover.";
                case DriftFeedback.NotMovingForward:
                    return "Drive forward to start a drift.";
                case DriftFeedback.OffGround:
                    return "Land the car to resume scoring.";
                default:
                    return "Speed up before starting the slide.";
            }
        }

        /// <summary>Teleports to the configured start and begins a run.</summary>
        public void Retry()
        {
            if (!challenge || RCCP.IsReplayActive) return;

            RCCP_CarController vehicle = challenge.Vehicle;

            if (retrySpawn && vehicle)
                RCCP.Transport(vehicle, retrySpawn.position, retrySpawn.rotation, true);

            challenge.StartRun();
        }
    }
}
