/*
 * Each frame this HUD reads the challenge's next gate, readiness, finish state and penalty counts,
 * and rewrites one status text only when one of them differs from the values it cached at the last
 * redraw. A missing challenge reference is logged once and shown as a prompt, and assigning it
 * again forces a fresh redraw. Each redraw also passes the result banner an Active or Finished
 * outcome. The optional retry button is connected in OnEnable and disconnected in OnDisable, and
 * clicks go through to the challenge's own Retry.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualeVo.DrivingSandbox.RockCrawl
{
    /// <summary>
    /// Presents ROCK CRAWL progress, penalties, and an optional retry button.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Rock Crawl/Rock Crawl HUD")]
    public sealed class RockCrawlHUD : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        [Tooltip("Challenge to display.")]
        private RockCrawlChallenge challenge;

        [SerializeField]
        [Tooltip("Optional banner for the task result.")]
        private SandboxTaskNotification resultNotification;

        [Header("UI")]
        [SerializeField]
        [Tooltip("Text that shows the current gate, score and penalties.")]
        private Text status;

        [SerializeField]
        [Tooltip("Optional button that calls Retry. The HUD connects it when it is enabled.")]
        private Button retryButton;

        /// <summary>
        /// Last gate value compared to skip repeated text formatting.
        /// </summary>
        private RockCrawlGate previousGate;

        /// <summary>
        /// Counter copies from the last redraw; they are compared only while drawn is true, so
        /// their starting zeros never suppress the first draw.
        /// </summary>
        private int previousContacts;
        private int previousReverses;
        private int previousRollovers;
        private bool previousReady;
        private bool previousFinished;

        /// <summary>
        /// True while the current status text came from a valid challenge.
        /// </summary>
        private bool drawn;

        /// <summary>
        /// True while the missing challenge reference has already been reported.
        /// </summary>
        private bool missingChallengeReported;

        /// <summary>
        /// Retry button listener connected by this HUD.
        /// </summary>
        private Button subscribedRetryButton;

        /// <summary>
        /// Reports when no EventSystem can deliver Unity UI button clicks.
        /// </summary>
        private void Start()
        {
            // Checked once at Start, so an EventSystem added later does not clear this warning.
            if (!EventSystem.current)
            {
                Debug.LogWarning($"Rock Crawl HUD on '{name}': the scene has no EventSystem, so the HUD buttons do not respond. " +
                                  "Add GameObject > UI > Event System.", this);
            }
        }

        /// <summary>
        /// Connects the assigned retry button.
        /// </summary>
        private void OnEnable()
        {
            // Forces a full redraw on the first Update after re-enabling, even if no counter
            // changed meanwhile.
            drawn = false;
            // Remembering the connected button lets OnDisable remove the listener from that same
            // button, even if the retryButton field is reassigned while enabled.
            subscribedRetryButton = retryButton;
            if (subscribedRetryButton)
            {
                subscribedRetryButton.onClick.AddListener(Retry);
            }
        }

        /// <summary>
        /// Disconnects the retry button.
        /// </summary>
        private void OnDisable()
        {
            if (subscribedRetryButton)
            {
                subscribedRetryButton.onClick.RemoveListener(Retry);
            }

            subscribedRetryButton = null;
        }

        /// <summary>
        /// Starts a new attempt in the assigned challenge.
        /// </summary>
        public void Retry()
        {
            if (challenge)
            {
                // The challenge ignores this call while a replay is active or its setup is not
                // ready, so clicks in those states do nothing.
                challenge.Retry();
            }
        }

        /// <summary>
        /// Redraws when gate crossing or penalty counters change.
        /// </summary>
        private void Update()
        {
            if (!challenge)
            {
                if (!missingChallengeReported)
                {
                    missingChallengeReported = true;
                    // Clearing drawn lets the prompt below be written once, after which later
                    // frames skip rewriting it.
                    drawn = false;
                    if (resultNotification)
                    {
                        resultNotification.Clear();
                    }

                    Debug.LogWarning(
                        $"Rock Crawl HUD on '{name}': Challenge is not assigned. Drag the Rock Crawl Challenge from the Hierarchy.",
                        this);
                }

                if (status && !drawn)
                {
                    status.text = "ASSIGN THE CHALLENGE ON THIS HUD";
                    drawn = true;
                }

                return;
            }

            if (missingChallengeReported)
            {
                missingChallengeReported = false;
                // Once a challenge is assigned again, clearing drawn makes the change check below
                // redraw even when the cached values happen to match.
                drawn = false;
            }

            if (!status)
            {
                return;
            }

            RockCrawlGate gate = challenge.NextGate;
            bool ready = challenge.IsReady;
            bool finished = challenge.Finished;
            int contacts = challenge.ChassisContacts;
            int reverses = challenge.ReverseEpisodes;
            int rollovers = challenge.Rollovers;
            // Returns without formatting when nothing shown has changed; for example, a vehicle
            // idling between gates with no new penalties keeps the old text.
            if (drawn && previousGate == gate && previousReady == ready
                      && previousFinished == finished && previousContacts == contacts
                      && previousReverses == reverses && previousRollovers == rollovers)
            {
                return;
            }

            drawn = true;
            previousGate = gate;
            previousReady = ready;
            previousFinished = finished;
            previousContacts = contacts;
            previousReverses = reverses;
            previousRollovers = rollovers;
            var outcome = finished
                ? SandboxTaskNotification.Outcome.Finished
                : SandboxTaskNotification.Outcome.Active;
            // The banner is updated on every redraw, so it receives Active until the challenge
            // reports Finished, including while setup is incomplete.
            if (resultNotification)
            {
                resultNotification.SetResult(outcome, "Rock crawl complete.");
            }

            if (!ready)
            {
                status.text = "SET UP THE CHALLENGE  -  SEE THE CONSOLE";
                return;
            }

            if (finished)
            {
                // FormatStatus output is used only when the Text accepts rich text; otherwise the
                // same words are shown plain.
                string resultLine = status.supportRichText
                                    ? SandboxTaskNotification.FormatStatus("FINISHED  -  SELECT RETRY", outcome)
                                    : "FINISHED  -  SELECT RETRY";
                status.text = $"{resultLine}\n" +
                              $"Score {challenge.Score}    Contacts {contacts}    Reverse {reverses}    Rolls {rollovers}";
                return;
            }

            // The score line appears once any gate is passed or any penalty is counted; with zero
            // gates and zero penalties, a course of 5 gates shows "Cross all 5 gates with few
            // penalties" instead.
            bool started = challenge.GatesPassed > 0 || contacts + reverses + rollovers > 0;
            // Falls back to a prompt when the next gate reference tests false, so the line never
            // formats a missing object's name.
            string nextGate = gate ? gate.name : "ASSIGN THE NEXT GATE";
            status.text = $"{nextGate}    {challenge.GatesPassed}/{challenge.GateCount}\n" +
                          (started
                              ? $"Score {challenge.Score}    Contacts {contacts}    Reverse {reverses}    Rolls {rollovers}"
                              : $"Cross all {challenge.GateCount} gates with few penalties");
        }
    }
}
