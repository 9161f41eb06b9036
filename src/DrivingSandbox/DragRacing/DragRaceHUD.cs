/*
 * Polls one drag race challenge every frame and mirrors it onto legacy UI: a status text, an
 * optional progress fill, a lane button and race heading, a controls text that can turn into a
 * shift prompt, and an optional result banner. Button clicks are forwarded to the challenge's
 * SwitchLane and Retry. The status is reduced to a mode code plus two rounded integers, and its
 * text and banner are rebuilt only when one of those three values changes. The lane label and
 * heading are likewise rewritten only when the shown lane changes.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualeVo.DrivingSandbox.DragRacing
{
    /// <summary>Shows the drag race state and timing with UnityEngine.UI.</summary>
    [DisallowMultipleComponent, AddComponentMenu("ValvoLor Games/Driving Sandbox/Drag Racing/Drag Race HUD")]
    public sealed class DragRaceHUD : MonoBehaviour
    {
        [Header("References"), SerializeField, Tooltip("Drag race to display.")]
        private DragRaceChallenge challenge;
        /// <summary>
        /// Receives SetResult with an outcome and message each time the status is rebuilt.
        /// </summary>
        [SerializeField, Tooltip("Optional banner for the task result.")]
        private SandboxTaskNotification resultNotification;
        [Header("UI"), SerializeField, Tooltip("Text that displays timing and staging information.")]
        private Text status;
        [SerializeField, Tooltip("Optional button for changing to the other lane.")]
        private Button laneSwitchButton;
        [SerializeField, Tooltip("Optional race heading that shows the active lane.")]
        private Text raceTitle;
        [SerializeField, Tooltip("Optional filled image that shows the completed fraction of the race.")]
        private Image progressFill;
        [SerializeField, Tooltip("Optional controls text. During a run it also shows when to upshift.")]
        private Text controls;
        [SerializeField, Tooltip("Optional Retry button. The HUD connects it to the challenge's Retry in code. Do not also add an On Click () call for Retry.")]
        private Button retryButton;

        private const string NoChallengeText = "ASSIGN THE CHALLENGE ON THIS HUD";
        private const string SetupText = "SETUP NEEDED\nASSIGN VEHICLE AND START LINE";
        /// <summary>
        /// These codes share one int space with DragRaceState values cast to int; Update produces
        /// both kinds and Describe switches on both.
        /// </summary>
        private const int NoChallenge = -2, NotConfigured = -1, WaitingForDriver = -3;
        private const string WaitingText = "READY\nTAP SPACE TO START THE LIGHTS";
        /// <summary>
        /// Built at runtime from the notification colors as a rich-text color tag, so it cannot be
        /// a const.
        /// </summary>
        private static readonly string ShiftUpText  = "<color=#" + ColorUtility.ToHtmlStringRGB(SandboxTaskNotification.SuccessColor) + ">SHIFT UP</color>   Shift / RB";
        private static readonly string RevLimitText = "<color=#" + ColorUtility.ToHtmlStringRGB(SandboxTaskNotification.WarningColor) + ">REV LIMIT</color>   Shift / RB";
        private Text laneSwitchLabel;
        /// <summary>
        /// Holds the buttons that actually received listeners, so OnDisable removes them from the
        /// same instances even if the serialized fields change while enabled.
        /// </summary>
        private Button subscribedLaneButton, subscribedRetryButton;
        /// <summary>
        /// Original texts captured in Awake; the lane suffix and the shift prompt are built on or
        /// swapped back to these.
        /// </summary>
        private string titleText, controlsText;
        private void Start()
        {
            if (!EventSystem.current) Debug.LogWarning($"Drag Race HUD on '{name}': the scene has no EventSystem, so the HUD buttons do not respond. Add GameObject > UI > Event System.", this);
        }

        /// <summary>
        /// Awake runs before OnEnable, so the heading text is captured before RefreshLaneSelector
        /// appends a lane suffix to it; passing true also finds a label on an inactive child.
        /// </summary>
        private void Awake()
        {
            if (laneSwitchButton) laneSwitchLabel = laneSwitchButton.GetComponentInChildren<Text>(true);
            if (raceTitle) titleText = raceTitle.text;
            if (controls) controlsText = controls.text;
        }

        private int displayedLane, displayedMode, displayedA, displayedB;
        /// <summary>
        /// Matches no mode, so the first Update after enabling always rebuilds the status.
        /// </summary>
        const int Invalid = int.MinValue;
        private void OnEnable()
        {
            // -2 matches none of the values RefreshLaneSelector computes (-1, 0 or 1), so the
            // following call always writes the label and heading.
            displayedLane = NoChallenge;
            displayedMode = Invalid;
            subscribedLaneButton = laneSwitchButton;
            subscribedRetryButton = retryButton;
            if (subscribedLaneButton) subscribedLaneButton.onClick.AddListener(SwitchLane);
            if (subscribedRetryButton) subscribedRetryButton.onClick.AddListener(Retry);
            if (!challenge) Debug.LogWarning($"Drag Race HUD on '{name}': Challenge is not assigned. Assign the Drag Race Challenge to Challenge on this HUD.", this);
            RefreshLaneSelector();
        }
        private void OnDisable()
        {
            if (subscribedLaneButton) subscribedLaneButton.onClick.RemoveListener(SwitchLane);
            if (subscribedRetryButton) subscribedRetryButton.onClick.RemoveListener(Retry);
            subscribedLaneButton = null;
            subscribedRetryButton = null;
        }

        private void SwitchLane() { if (challenge) challenge.SwitchLane(); }
        private void Retry()       { if (challenge) challenge.Retry(); }
        /// <summary>
        /// Hides the button when there is no lane B, refreshes its interactability on every call,
        /// and rewrites text only on a lane change. For lane 0 the label reads "Use Lane B" and the
        /// heading "&lt;original&gt;  |  LANE A".
        /// </summary>
        private void RefreshLaneSelector()
        {
            if (!laneSwitchButton) return;
            bool hasLane = challenge && challenge.HasSecondLane;
            // Compared first so SetActive is not called every frame.
            if (laneSwitchButton.gameObject.activeSelf != hasLane) laneSwitchButton.gameObject.SetActive(hasLane);
            // Switching retries the staged vehicle, so it is unavailable while the run is in progress.
            if (hasLane) laneSwitchButton.interactable = challenge.CanSwitchLane;
            // -1 for a single lane makes losing lane B count as a change, which restores the plain
            // heading.
            int lane = hasLane ? challenge.ActiveLane : -1;
            if (displayedLane == lane) return;
            displayedLane = lane;
            if (laneSwitchLabel && hasLane) laneSwitchLabel.text = lane == 0 ? "Use Lane B" : "Use Lane A";
            if (raceTitle) raceTitle.text = hasLane ? $"{titleText}  |  {(lane == 0 ? "LANE A" : "LANE B")}" : titleText;
        }
        private void Update()
        {
            RefreshLaneSelector();
            if (progressFill) progressFill.fillAmount = challenge ? challenge.Progress01 : 0f;
            // The shift prompt only makes sense while the player acts.
            if (controls) controls.text = GetControlsText();
            // Status text allocates string.Format, so it is rebuilt only when a displayed value changes.
            if (!status) return;
            int mode = !challenge ? NoChallenge : (!challenge.IsConfigured ? NotConfigured : (int)challenge.State);
            if (mode == (int)DragRaceState.Staging && challenge.IsWaitingForDriver) mode = WaitingForDriver;
            int a = 0, b = 0;
            // Rounded to tenths so the status rebuilds at most ten times a second: 2.34 s
            // remaining becomes 23 and shows "2.3".
            if (mode == (int)DragRaceState.Countdown) a = Mathf.RoundToInt(challenge.CountdownRemaining * 10f);
            else if (mode == (int)DragRaceState.Racing)
            {
                // Whole meters and milliseconds: 1.2345 s becomes 1235 and shows "1.235". Reaction
                // time is not part of the cached values, so a change to it alone does not redraw.
                a = Mathf.RoundToInt(challenge.DistanceMeters);
                b = Mathf.RoundToInt(challenge.ElapsedSeconds * 1000f);
            }
            else if (mode == (int)DragRaceState.Finished)
            {
                // Speed in tenths: 201.37 km/h becomes 2014 and shows "201.4".
                a = Mathf.RoundToInt(challenge.FinishSpeedKph * 10f);
                b = Mathf.RoundToInt(challenge.ElapsedSeconds * 1000f);
            }
            if (mode == displayedMode && a == displayedA && b == displayedB) return;
            displayedMode = mode;
            displayedA = a;
            displayedB = b;
            // Finished is a success; FalseStart and OutOfLane are failures; every other mode has
            // no outcome and a null banner message.
            SandboxTaskNotification.Outcome outcome = mode == (int)DragRaceState.Finished ? SandboxTaskNotification.Outcome.Success :
                (mode == (int)DragRaceState.FalseStart || mode == (int)DragRaceState.OutOfLane ? SandboxTaskNotification.Outcome.Failure : SandboxTaskNotification.Outcome.None);
            if (resultNotification) {
                string message = mode == (int)DragRaceState.Finished ? "Drag race complete." : (mode == (int)DragRaceState.FalseStart ? "False start. Select Retry." : (mode == (int)DragRaceState.OutOfLane ? "Out of lane. Select Retry." : null));
                resultNotification.SetResult(outcome, message);
            }
            string result = Describe(mode, a, b);
            // The outcome formatting is applied only when the text component renders rich text.
            status.text = status.supportRichText ? SandboxTaskNotification.FormatStatus(result, outcome) : result;
        }

        /// <summary>
        /// Returns the original controls text unless the car is racing in a forward gear below its
        /// top gear and not mid-shift, with RPM at the shift-up point and speed at least the
        /// threshold share of the current gear's target speed.
        /// </summary>
        private string GetControlsText()
        {
            if (!challenge || challenge.State != DragRaceState.Racing || !challenge.Vehicle) return controlsText;
            RCCP_CarController c = challenge.Vehicle;
            if (!c.Gearbox || !c.Engine || c.Gearbox.shiftingNow || c.Gearbox.gearRatios == null ||
                c.Gearbox.currentGearState.gearState != RCCP_Gearbox.CurrentGearState.GearState.InForwardGear ||
                c.Gearbox.currentGear >= c.Gearbox.gearRatios.Length - 1) return controlsText;
            // The engine swings well above the shift point on its way to the limiter: pull and shift at once.
            if (c.engineRPM < c.Gearbox.shiftUpRPM ||
                c.speed < c.Gearbox.TargetSpeeds[c.Gearbox.currentGear] * c.Gearbox.shiftThreshold) return controlsText;
            // With a max of 7000 RPM the limiter prompt starts at 6900 RPM, and only when the rev
            // limiter is enabled.
            float limiterRPM = c.Engine.maxEngineRPM - 100f;
            return c.Engine.engineRevLimiter && c.engineRPM >= limiterRPM ? RevLimitText : ShiftUpText;
        }
        /// <summary>
        /// Reverses the scaling done in Update: a divided by 10, b divided by 1000. The default
        /// case covers Staging and any other state.
        /// </summary>
        private string Describe(int mode, int a, int b)
        {
            switch (mode) {
            case NoChallenge:                          return NoChallengeText;
            case NotConfigured:                        return SetupText;
            case WaitingForDriver:                     return WaitingText;
            // Uses the cached tenths rather than reading the countdown again, so the text matches
            // the value that triggered the rebuild.
            case (int)DragRaceState.Countdown:         return string.Format("STAGED\nGREEN IN {0:0.0} s", a / 10f);
            case (int)DragRaceState.Green:             return "GO\nCROSS THE START LINE";
            case (int)DragRaceState.Racing:            return string.Format("{0} / {1:0} m  |  {2:0.000} s\nREACTION {3:0.000} s",
                                                                            a, challenge.LaneLength, b / 1000f, challenge.ReactionSeconds);
            case (int)DragRaceState.Finished:          return string.Format("FINISHED  |  SELECT RETRY\n{0:0.000} s  |  {1:0.0} km/h\nREACTION {2:0.000} s",
                                                                            b / 1000f, a / 10f, challenge.ReactionSeconds);
            case (int)DragRaceState.FalseStart:        return "FALSE START\nSELECT RETRY";
            case (int)DragRaceState.OutOfLane:         return "OUT OF LANE\nSELECT RETRY";
            default:                                    return "STAGING\nSTOP IN THE MARKED BOX";
            }
        }
    }
}
