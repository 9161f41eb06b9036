/*
 * Shows a hint object while the player drives and hides it during a replay, and shares one status
 * label between two kinds of timed messages. The replay start and end events call Refresh. Refresh
 * toggles the hint and, during playback, clears the label. Collision events post the crash prompt.
 * Update polls the director for new start messages and clears the label once statusUntil has
 * passed. Both OnCollision and Update look the director up lazily from
 * RCCP_ReplayDirector.Current. Unscaled time keeps the timeout running when the time scale
 * changes.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using TMPro;

namespace QualeVo {

    /// <summary>
    /// Shows the drive-or-replay line and, after a hard crash on the player vehicle, the crash prompt.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/UI/RCCP UI Replay Demo Hint")]
    public class RCCP_UI_ReplayDemoHint : RCCP_UIComponent {

        [Tooltip("The hint object that the code shows while the player drives. The code hides the object while a replay plays.")]
        public GameObject hintRoot;

        [Tooltip("Optional TextMeshPro label for status messages. If the Replay Director refuses to start a replay, the label shows the start message of the director. The label also shows Crash Prompt.")]
        public TextMeshProUGUI statusText;

        [Tooltip("Sets the time (unscaled seconds) that a status message stays in Status Text.")]
        [Min(0f)]
        public float statusSeconds = 4f;

        [Tooltip("Sets the minimum collision impulse (N·s) on the player vehicle that makes Status Text show Crash Prompt. A barrier hit at 100 km/h is about 40000. A push from another vehicle is about 1000–3000. Set to 0 to disable the prompt. The prompt shows only if the Replay Director allows a resume.")]
        [Min(0f)]
        public float crashPromptImpulse = 8000f;

        [Tooltip("The message that Status Text shows after a hard impact on the player vehicle while the player drives. Crash Prompt Impulse sets the impact limit.")]
        public string crashPrompt = "Crashed? Press P, rewind, then Enter to drive on from before it.";

        private RCCP_ReplayDirector director;
        /// <summary>
        /// This is the last start message shown, so each distinct message appears once and is not
        /// shown again every frame.
        /// </summary>
        string shownMessage = "";
        /// <summary>
        /// -1 means that no message is timed. Any other value is the unscaled time at which the
        /// label is cleared.
        /// </summary>
        float statusUntil = -1f;

        private void OnEnable() {
            RCCP_Events.OnRCCPReplayStarted += OnReplayStarted;
            RCCP_Events.OnRCCPReplayEnded += OnReplayEnded;
            RCCP_Events.OnRCCPCollision += OnCollision;
            // The label is cleared and the hint is refreshed here because any replay events raised
            // while the component was disabled were not received.
            if (statusText)
                statusText.text = "";
            Refresh();
        }

        private void OnDisable() {
            // The events are reached through the type name, so they would keep calling these
            // handlers after disable unless each one is removed here.
            RCCP_Events.OnRCCPReplayStarted -= OnReplayStarted;
            RCCP_Events.OnRCCPReplayEnded -= OnReplayEnded;
            RCCP_Events.OnRCCPCollision -= OnCollision;
        }

        void OnCollision(RCCP_CarController car, Collision collision) {

            // The checks go from cheapest to costliest. A threshold of 0 or less turns the prompt
            // off, and a replay in progress blocks it.
            if (!statusText || crashPromptImpulse <= 0f || RCCP.IsReplayActive || collision == null)
                return;
            if (!RCCPSceneManager || RCCPSceneManager.activePlayerVehicle != car)
                return;
            // With the default 8000, a 3000 push returns here and a 40000 barrier hit continues.
            if (collision.impulse.magnitude < crashPromptImpulse)
                return;
            if (!director)
                director = RCCP_ReplayDirector.Current;
            // A maxResumes of 0 or less means no cap. With maxResumes 3 and ResumesRemaining 0,
            // the prompt is suppressed.
            if (!director || !director.allowResume || (director.maxResumes > 0 && director.ResumesRemaining <= 0))
                return;

            // shownMessage is left unchanged, so a later new start message from the director can
            // replace the prompt.
            statusUntil = Time.unscaledTime + statusSeconds;
            statusText.text = crashPrompt;

        }

        void Update() {

            if (!director)
                director = RCCP_ReplayDirector.Current;

            // Start messages are picked up only while no replay is playing, so they do not fight
            // the clearing done in Refresh.
            if (director && director.State != RCCP_ReplayDirector.ReplayState.Replaying) {

                string message = director.LastStartMessage;
                if (!string.IsNullOrEmpty(message) && message != shownMessage) {
                    shownMessage = message;
                    statusUntil = Time.unscaledTime + statusSeconds;
                    if (statusText)
                        statusText.text = message;
                }

            }

            // With statusSeconds 4 and a message posted at unscaled time 10, the label is cleared
            // on the first frame after 14.
            if (statusText && statusUntil >= 0f && Time.unscaledTime > statusUntil) {
                statusUntil = -1f;
                statusText.text = "";
            }

        }

        private void OnReplayStarted() {
            Refresh();
        }

        private void OnReplayEnded() {
            // Clearing this lets the same start message show again after a later replay.
            shownMessage = "";
            Refresh();
        }

        private void Refresh() {

            bool playing = RCCP.IsReplayActive;

            // SetActive is called only when the hint's state is wrong, which avoids redundant
            // activation calls.
            if (hintRoot && hintRoot.activeSelf == playing)
                hintRoot.SetActive(!playing);

            // During playback the timer is cancelled along with the text, so Update does not clear
            // the label later.
            if (playing && statusText) {
                statusUntil = -1f;
                statusText.text = "";
            }

        }

    }

}
