/*
 * Drives a result banner. SetResult fills the title, detail text, accent color and icons for an
 * outcome, makes the banner transparent and records the unscaled start time. Update then raises
 * the Canvas Group alpha, holds it, and lowers it until the cycle ends. Clear and OnDisable stop a
 * cycle and hide the banner, and Awake calls Clear so the banner starts hidden. FormatStatus is a
 * separate static helper that colors the first line of a string with rich-text tags.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.DrivingSandbox {
    // Shows a short task outcome in a banner that fades in, holds, then fades out.
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Task Notification")]
    public sealed class SandboxTaskNotification : MonoBehaviour {
        /// <summary>
        /// Several names share a value: Passed, Complete and Finished equal Success, and Info,
        /// InProgress and Active equal None, so any comparison with Success or None also matches
        /// those aliases; Neutral has no alias.
        /// </summary>
        public enum Outcome {
            None,
            Success,
            Failure,
            Neutral,
            Passed = Success,
            Complete = Success,
            Finished = Success,
            Info = None,
            InProgress = None,
            Active = None
        }

        public static readonly Color SuccessColor = new Color32(117, 217, 156, 255);
        public static readonly Color FailureColor = new Color32(240, 120, 120, 255);
        public static readonly Color WarningColor = new Color32(255, 180, 58, 255);
        public static readonly Color PrimaryColor = new Color32(237, 242, 242, 255);
        public static readonly Color MutedColor = new Color32(198, 208, 212, 255);

        /// <summary>
        /// Rich-text opening tags are built once from the colors above; the neutral tag uses
        /// WarningColor, the same amber SetResult uses for a draw.
        /// </summary>
        static readonly string SuccessTag = "<color=#" + ColorUtility.ToHtmlStringRGB(SuccessColor) + ">";
        static readonly string FailureTag = "<color=#" + ColorUtility.ToHtmlStringRGB(FailureColor) + ">";
        static readonly string NeutralTag = "<color=#" + ColorUtility.ToHtmlStringRGB(WarningColor) + ">";
        static readonly char[] LineBreaks = { '\r', '\n' };

        [Header("Banner")]
        [SerializeField, Tooltip("Canvas Group on the notification banner. Assign the banner group separately from the HUD group.")]
        CanvasGroup group;

        [SerializeField, Tooltip("Text that shows the outcome heading.")]
        Text title;

        [SerializeField, Tooltip("Text that shows the task result details.")]
        Text detail;

        [SerializeField, Tooltip("Image that takes the outcome color.")]
        Image accent;

        [Header("Icons")]
        [SerializeField, Tooltip("Icon to show for a successful result.")]
        GameObject successIcon;

        [SerializeField, Tooltip("Icon to show for a failed result.")]
        GameObject failureIcon;

        [SerializeField, Tooltip("Icon to show for a draw.")]
        GameObject neutralIcon;

        /// <summary>
        /// One full cycle is FadeSeconds in, HoldSeconds at full alpha and FadeSeconds out, which
        /// is 3.5 seconds in total.
        /// </summary>
        const float FadeSeconds = 0.25f;
        const float HoldSeconds = 3.0f;
        const string EndColorTag = "</color>";
        /// <summary>
        /// lastOutcome and lastMessage let SetResult skip an identical repeat, shownAt is the
        /// unscaled time the cycle began, and isShowing gates Update.
        /// </summary>
        Outcome lastOutcome;
        string lastMessage;
        float shownAt;
        bool isShowing;

        /// <summary>
        /// The banner ignores pointer input so clicks pass through it, and the detail text has rich
        /// text turned off, so tags inside a message show as literal characters.
        /// </summary>
        void Awake() {
            if (group) {
                group.blocksRaycasts = false;
                group.interactable = false;
            }
            if (detail)
                detail.supportRichText = false;
            Clear();
        }

        void Update() {
            if (!isShowing || !group)
                return;
            // Unscaled time keeps the fade running while Time.timeScale is zero. For example, at
            // age 0.1 remaining is 3.4, so alpha is 0.1 / 0.25 = 0.4; from age 0.25 to 3.25 alpha
            // clamps to 1; at age 3.4 remaining is 0.1, so alpha is 0.4 again.
            float age = Time.unscaledTime - shownAt;
            float remaining = HoldSeconds + 2.0f * FadeSeconds - age;
            float alpha = Mathf.Clamp01(Mathf.Min(age, remaining) / FadeSeconds);
            if (group.alpha != alpha)
                group.alpha = alpha;
            // By the time remaining reaches zero or below, the alpha above has already been
            // clamped to 0, so stopping here leaves the banner hidden.
            isShowing = remaining > 0.0f;
        }

        void OnDisable() {
            // This hides the banner at once but keeps the remembered outcome and message.
            isShowing = false;
            if (group)
                group.alpha = 0.0f;
        }

        public void SetResult(Outcome outcome, string message) {
            // None acts as a request to clear, and it clears only when an outcome is remembered.
            if (outcome == Outcome.None) {
                if (lastOutcome != Outcome.None)
                    Clear();
                return;
            }

            if (message == null)
                message = string.Empty;

            // Without a Canvas Group nothing is shown or remembered. A call with the same outcome
            // and message as the last one returns here, so the running fade is not restarted.
            if (!group || (outcome == lastOutcome && message == lastMessage))
                return;

            lastOutcome = outcome;
            lastMessage = message;

            if (title) {
                // Any outcome other than Success or Failure, which here means Neutral, gets the
                // warning color and the draw heading.
                title.color = outcome == Outcome.Failure ? FailureColor : outcome == Outcome.Success ? SuccessColor : WarningColor;
                title.text = outcome == Outcome.Success ? "TASK COMPLETE" : outcome == Outcome.Failure ? "TASK FAILED" : "ROUND DRAW";
            }
            if (detail)
                detail.text = message;
            if (accent)
                accent.color = outcome == Outcome.Success ? SuccessColor : outcome == Outcome.Failure ? FailureColor : WarningColor;
            SetIcons(outcome);

            // Starting from alpha 0 lets Update fade the banner in from the recorded time.
            group.alpha = 0.0f;
            shownAt = Time.unscaledTime;
            isShowing = true;
        }

        public void Clear() {
            lastOutcome = Outcome.None;
            lastMessage = null;
            isShowing = false;

            if (group)
                group.alpha = 0.0f;
            if (title)
                title.text = string.Empty;
            if (detail)
                detail.text = string.Empty;
            SetIcons(Outcome.None);
        }

        /// <summary>
        /// This wraps only the first line in the outcome's color tag; None, null or empty text
        /// comes back unchanged. For example, "Won\nTime 12s" with Success becomes the success tag
        /// + "Won&lt;/color&gt;\nTime 12s". The closing tag is inserted before the opening tag is
        /// prepended, so the line-break index still points at the right place.
        /// </summary>
        public static string FormatStatus(string text, Outcome outcome) {
            string tag = outcome == Outcome.Success ? SuccessTag
                       : outcome == Outcome.Failure ? FailureTag
                       : outcome == Outcome.Neutral ? NeutralTag
                       : null;
            if (string.IsNullOrEmpty(text) || tag == null)
                return text;

            int lineBreak = text.IndexOfAny(LineBreaks);
            return lineBreak < 0 ? tag + text + EndColorTag : text.Insert(lineBreak, EndColorTag).Insert(0, tag);
        }

        /// <summary>
        /// Each icon is active only for its own outcome, so None hides all three.
        /// </summary>
        void SetIcons(Outcome outcome) {
            if (successIcon)
                successIcon.SetActive(outcome == Outcome.Success);
            if (failureIcon)
                failureIcon.SetActive(outcome == Outcome.Failure);
            if (neutralIcon)
                neutralIcon.SetActive(outcome == Outcome.Neutral);
        }
    }
}
