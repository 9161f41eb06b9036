/*
 * Shows a challenge's progress as text: at most every 0.1 s of unscaled time, LateUpdate reads the
 * current stop, state and counters, builds a phase line plus a stats line, and sends a Passed or
 * None result to an optional banner. The optional retry button is wired to the challenge's Retry
 * in OnEnable and unwired in OnDisable. Start only logs setup warnings.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualeVo.DrivingSandbox.MinibusRoute
{
    /// <summary>Shows the next boarding bay and route status.</summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Minibus Route/Minibus Route HUD")]
    public sealed class MinibusRouteHUD : MonoBehaviour
    {
        [Header("References")]
        [SerializeField, Tooltip("Route to display. Drag the Minibus Route Challenge object from the Hierarchy.")]
        private MinibusRouteChallenge challenge;
        [SerializeField, Tooltip("Optional banner for the task result.")]
        private SandboxTaskNotification resultNotification;

        [Header("UI")]
        [SerializeField, Tooltip("Text field for the route and passenger status.")]
        private Text status;
        [SerializeField, Tooltip("Optional. The HUD connects this button to Retry on the challenge. "
            + "Leave it empty if the button already calls Retry.")]
        private Button retryButton;

        /// <summary>
        /// Unscaled time keeps the text refreshing while time scale is zero.
        /// </summary>
        private float refreshAt;
        /// <summary>
        /// Remembers the button actually subscribed, so OnDisable removes the listener from that
        /// button even if retryButton changed in between.
        /// </summary>
        private Button subscribedRetryButton;

        private void Start()
        {
            if (!challenge)
                Debug.LogWarning("Minibus Route HUD on '" + name + "': Challenge is not assigned. "
                    + "Drag the Minibus Route Challenge object from the Hierarchy.", this);
            if (!status)
                Debug.LogWarning("Minibus Route HUD on '" + name + "': Status is not assigned. Assign the Status Text of the HUD.", this);
            if (!EventSystem.current)
                Debug.LogWarning("Minibus Route HUD on '" + name + "': the scene has no EventSystem, so the HUD buttons do not respond. "
                    + "Add GameObject > UI > Event System.", this);
        }

        private void OnEnable()
        {
            // Forces a refresh on the first LateUpdate after enabling.
            refreshAt = 0f;
            subscribedRetryButton = retryButton;
            if (subscribedRetryButton) subscribedRetryButton.onClick.AddListener(Retry);
        }

        private void OnDisable()
        {
            if (subscribedRetryButton) subscribedRetryButton.onClick.RemoveListener(Retry);
            subscribedRetryButton = null;
        }

        private void Retry()
        {
            if (challenge) challenge.Retry();
        }

        private void LateUpdate()
        {
            // Without a status Text, the banner is not updated either.
            if (!status || Time.unscaledTime < refreshAt) return;
            refreshAt = Time.unscaledTime + 0.1f;
            if (!challenge)
            {
                // Passing None with no message takes the banner out of use while no challenge is
                // assigned.
                if (resultNotification) resultNotification.SetResult(SandboxTaskNotification.Outcome.None, null);
                status.text = "ASSIGN THE CHALLENGE ON THIS HUD";
                return;
            }

            var stop = challenge.CurrentStop;
            var state = challenge.State;
            // Only Complete counts as Passed; after Retry the state leaves Complete and the banner
            // goes back to None.
            var result = state == MinibusRouteState.Complete
                ? SandboxTaskNotification.Outcome.Passed : SandboxTaskNotification.Outcome.None;
            if (resultNotification) resultNotification.SetResult(result, "Minibus route complete.");
            var text = state switch
            {
                MinibusRouteState.Complete => "ROUTE COMPLETE  -  SELECT RETRY",
                MinibusRouteState.AlignForward => "FACE THE BAY ARROW",
                MinibusRouteState.StopVehicle => "STOP INSIDE THE BAY",
                MinibusRouteState.Boarding => $"BOARDING  {challenge.DwellSeconds:F1} / {challenge.DwellDuration:F1} s",
                MinibusRouteState.Approach => stop ? "NEXT STOP  " + stop.StopName : "ROUTE UNAVAILABLE",
                _ => "ROUTE UNAVAILABLE",
            };
            // Formatting applies only to the phase line, and only when the Text supports rich
            // text.
            if (status.supportRichText) text = SandboxTaskNotification.FormatStatus(text, result);
            // The comfort score is rounded to the nearest whole number for display.
            status.text = $"{text}\nSTOPS {challenge.StopsServed}/{challenge.StopCount}   RIDERS {challenge.PassengersBoarded}   "
                + $"COMFORT {Mathf.RoundToInt(challenge.ComfortScore)}";
        }
    }
}
