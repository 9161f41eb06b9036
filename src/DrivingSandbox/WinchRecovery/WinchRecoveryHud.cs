/*
 * Shows winch recovery instructions and progress in a UGUI Text, refreshed at most ten times per
 * second of unscaled time. Each refresh reports Complete or Active to an optional banner, then
 * picks one instruction by priority (recovered, hooked, hook in reach, recent failed attach,
 * default) and appends sled travel, cable length and tension. Retry forwards the button press to
 * the challenge.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualeVo.DrivingSandbox.WinchRecovery
{
    /// <summary>
    /// Displays the core Attach/Detach loop and challenge progress on the existing UGUI setup.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Winch Recovery/Winch Recovery HUD")]
    public sealed class WinchRecoveryHud : MonoBehaviour
    {
        [Header("References")]
        [SerializeField, Tooltip("The challenge displayed by this HUD.")]
        private WinchRecoveryChallenge challenge;
        [SerializeField, Tooltip("Optional banner for the task result.")]
        private SandboxTaskNotification resultNotification;
        [Header("UI")]
        [SerializeField, Tooltip("The text that shows instructions and cable data.")]
        private Text status;
        /// <summary>
        /// Next unscaled time at which Update may rewrite the text.
        /// </summary>
        private float nextRefresh;
        /// <summary>
        /// Makes the missing-challenge warning log once, and again after a challenge is assigned
        /// and later cleared.
        /// </summary>
        private bool missingChallengeReported;
        /// <summary>
        /// Built once from the notification's warning color, as an opening color tag for rich text.
        /// </summary>
        private static readonly string WarningTag = $"<color=#{ColorUtility.ToHtmlStringRGB(SandboxTaskNotification.WarningColor)}>";
        private const float AttachFailSeconds = 3f;

        private void Start()
        {
            if (EventSystem.current == null)
                Debug.LogWarning($"Winch Recovery HUD on '{name}': the scene has no EventSystem, so the HUD buttons do not respond. Add GameObject > UI > Event System.", this);
        }

        private void Update()
        {
            if (!challenge)
            {
                if (!missingChallengeReported)
                {
                    missingChallengeReported = true;
                    if (resultNotification) resultNotification.Clear();
                    Debug.LogWarning($"Winch Recovery HUD on '{name}': Challenge is not assigned. Drag the Winch Recovery Challenge from the Hierarchy.", this);
                    if (status) status.text = "ASSIGN THE CHALLENGE ON THIS HUD";
                }
                return;
            }
            missingChallengeReported = false;
            if (!status || Time.unscaledTime < nextRefresh) return;
            // Unscaled time keeps the readout updating while Time.timeScale is zero.
            nextRefresh = Time.unscaledTime + 0.1f;

            bool complete = challenge.IsReady && challenge.IsComplete;
            var outcome = complete ? SandboxTaskNotification.Outcome.Complete : SandboxTaskNotification.Outcome.Active;
            if (resultNotification) resultNotification.SetResult(outcome, "Load recovered.");

            if (!challenge.IsReady)
            {
                status.text = "SET UP THE CHALLENGE  -  SEE THE CONSOLE";
                return;
            }

            string message = "Hold PAY OUT until the hook reaches the sled. Select ATTACH.";
            var winch = challenge.Equipment;
            if (complete)
            {
                message = challenge.IsHooked ? "Load recovered. Select DETACH, then Retry." : "Load recovered. Select Retry to start again.";
            }
            else if (challenge.IsHooked)
            {
                message = "Hold REEL IN until the sled crosses the line.";
            }
            else if (winch && winch.IsLoadInReach)
            {
                message = "Hook in reach. Select ATTACH.";
            }
            else if (winch && winch.LastAttachFailTime >= 0f
                && Time.unscaledTime - winch.LastAttachFailTime < AttachFailSeconds)
            {
                // Shown for 3 s after the winch's last failed attach; a negative
                // LastAttachFailTime is treated as no failure.
                message = "ATTACH found no load in reach. Hold PAY OUT, then select ATTACH.";
                // The tinted message is then passed through FormatStatus below like any other.
                if (status.supportRichText) message = $"{WarningTag}{message}</color>";
            }

            if (status.supportRichText)
                message = SandboxTaskNotification.FormatStatus(message, outcome);

            // Tension is multiplied by 0.001 for the kN label, e.g. 12500 becomes 12.5 kN.
            status.text = message + $"\nSled  {challenge.LoadTravelMeters:F1} / {challenge.GoalMeters:F1} m" +
                          $"\nCable  {challenge.CableMeters:F1} m   |   Tension  {challenge.CableTension * 0.001f:F1} kN";
        }

        /// <summary>Retry assigned to the existing HUD button.</summary>
        public void Retry()
        {
            if (challenge)
                challenge.Retry();
        }
    }
}
