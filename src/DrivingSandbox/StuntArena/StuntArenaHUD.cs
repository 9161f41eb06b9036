/*
 * Shows one StuntArenaChallenge's score, landing count and latest jump result in a UI Text, and
 * wires a Retry button to it. LateUpdate polls the challenge's public properties each frame,
 * compares them with the values it last showed, and rebuilds the text only when one differs, also
 * passing a success or neutral outcome to the optional banner. The Retry listener is added in
 * OnEnable and removed in OnDisable from the same button instance.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualeVo.DrivingSandbox.StuntArena
{
    /// <summary>
    /// Displays the score, jump result, and Retry button for one Stunt Arena Challenge.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Stunt Arena/Stunt Arena HUD")]
    public sealed class StuntArenaHUD : MonoBehaviour
    {
        [Header("References")]
        [SerializeField]
        [Tooltip("The arena to display.")]
        private StuntArenaChallenge challenge;

        /// <summary>
        /// Receives SetResult on every text rebuild, with Success while the run is complete and
        /// None otherwise.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional banner for the task result.")]
        private SandboxTaskNotification resultNotification;

        [Header("UI")]
        [SerializeField]
        [Tooltip("The text for the score and landing result.")]
        private Text status;

        [SerializeField]
        [Tooltip("The Retry button. The HUD connects it to Retry on the challenge in code. Do not also add Retry to its On Click () "
                + "list.")]
        private Button retry;

        /// <summary>
        /// Values behind the text currently shown; LateUpdate compares all of them and returns
        /// early when none changed.
        /// </summary>
        private int shownScore;
        private int shownLandings;
        private int shownTotal;
        /// <summary>
        /// -1 while no jump is active, otherwise the air time in whole tenths of a second.
        /// </summary>
        private int shownAirTenths;
        private int shownTargetBonus;
        private bool shownHasTarget;
        private StuntLandingResult shownResult;
        private bool shownConfigured;
        private bool shownHasVehicle;
        /// <summary>
        /// Limits the missing-challenge warning to one per component, though OnEnable may run many
        /// times.
        /// </summary>
        private bool warnedMissingChallenge;
        /// <summary>
        /// The button that actually holds the listener, so OnDisable removes it from that button
        /// even if the retry field changed meanwhile.
        /// </summary>
        private Button subscribedRetry;

        /// <summary>
        /// Rich-text opening tag built once from the banner's warning colour; each use appends the
        /// matching closing tag.
        /// </summary>
        private static readonly string WarningTag =
            "<color=#" + ColorUtility.ToHtmlStringRGB(SandboxTaskNotification.WarningColor) + ">";

        private void Start()
        {
            // Checked once at Start; an EventSystem added later is not rechecked.
            if (!EventSystem.current)
            {
                Debug.LogWarning($"Stunt Arena HUD on '{name}': the scene has no EventSystem, so the HUD buttons do not respond. "
                                    + "Add GameObject > UI > Event System.", this);
            }
        }

        private void OnEnable()
        {
            // Score is never negative, so -1 forces the next LateUpdate to rebuild the text after
            // re-enabling.
            shownScore = -1;
            subscribedRetry = retry;
            if (subscribedRetry)
            {
                subscribedRetry.onClick.AddListener(Retry);
            }

            // With a challenge assigned, LateUpdate fills the text; the placeholder below only
            // covers a missing one.
            if (challenge)
            {
                return;
            }

            if (status)
            {
                status.text = "Assign the Challenge on this HUD";
            }

            if (!warnedMissingChallenge)
            {
                warnedMissingChallenge = true;
                Debug.LogWarning($"Stunt Arena HUD on '{name}': Challenge is not assigned. Drag the Stunt Arena object from the Hierarchy into Challenge.", this);
            }
        }

        private void OnDisable()
        {
            if (subscribedRetry)
            {
                subscribedRetry.onClick.RemoveListener(Retry);
            }
            subscribedRetry = null;
        }

        private void Retry()
        {
            if (challenge)
            {
                challenge.Retry();
            }
        }

        private void LateUpdate()
        {
            // Without a challenge or text the HUD does nothing each frame, leaving the OnEnable
            // placeholder.
            if (!challenge || !status)
            {
                return;
            }

            // Flooring means 0.37 s becomes 3, so during a flight the text rebuilds at most once
            // per tenth of a second.
            int airTenths = challenge.ActiveRamp ? Mathf.FloorToInt(challenge.CurrentAirTime * 10f) : -1;
            bool hasTarget = challenge.LastTargetPointsAvailable > 0;
            // Converted through Unity's object truth test, so a destroyed vehicle also reads as
            // missing.
            bool hasVehicle = challenge.Vehicle;
            if (shownScore == challenge.Score && shownLandings == challenge.LandingsCompleted && shownTotal == challenge.RampCount
                && shownAirTenths == airTenths && shownResult == challenge.LastResult && shownConfigured == challenge.IsConfigured
                && shownTargetBonus == challenge.LastTargetBonus && shownHasTarget == hasTarget && shownHasVehicle == hasVehicle)
            {
                return;
            }

            shownScore = challenge.Score;
            shownLandings = challenge.LandingsCompleted;
            shownTotal = challenge.RampCount;
            shownAirTenths = airTenths;
            shownResult = challenge.LastResult;
            shownTargetBonus = challenge.LastTargetBonus;
            shownHasTarget = hasTarget;
            shownConfigured = challenge.IsConfigured;
            shownHasVehicle = hasVehicle;

            bool complete = shownConfigured && challenge.IsComplete;
            SandboxTaskNotification.Outcome outcome =
                complete ? SandboxTaskNotification.Outcome.Success : SandboxTaskNotification.Outcome.None;
            if (resultNotification)
            {
                resultNotification.SetResult(outcome, "Stunt arena complete.");
            }

            string score = $"Score  {shownScore}     Landings  {shownLandings}/{shownTotal}";
            string result;
            // Priority is setup problems, the live air timer, the latest landing, then other
            // results. IsConfigured also needs a vehicle, so hasVehicle tells a missing vehicle
            // apart from a bad ramp list.
            if (!shownConfigured)
            {
                result = hasVehicle ? "Check the ramp setup in the Console" : "Assign a Vehicle on the challenge";
            }
            else if (airTenths >= 0)
            {
                result = $"Air  {challenge.CurrentAirTime:0.0} s";
            }
            else if (shownResult == StuntLandingResult.Landed)
            {
                result = $"+{challenge.LastPoints}  |  {challenge.LastAirTime:0.00} s";
                // A positive bonus shows its points; a ramp with a target but no bonus shows a
                // miss; a ramp without a target adds nothing.
                if (shownTargetBonus > 0)
                {
                    result += $"  |  +{shownTargetBonus} target";
                }
                else if (shownHasTarget)
                {
                    result += status.supportRichText ? $"  |  {WarningTag}Target missed</color>" : "  |  Target missed";
                }

                if (complete)
                {
                    score = $"Arena complete  |  Score  {shownScore}  |  Select Retry";
                }
            }
            else
            {
                // None and any unlisted result fall to the driving prompt, which stays uncoloured.
                result = shownResult switch
                {
                    StuntLandingResult.TooShort => "Jump too short",
                    StuntLandingResult.MissedPad => "Land on the marked pad",
                    StuntLandingResult.BadAlignment => "Land upright and straight",
                    StuntLandingResult.Interrupted => "Jump interrupted",
                    _ => "Drive toward the first ramp",
                };
                if (status.supportRichText && shownResult != StuntLandingResult.None)
                {
                    result = WarningTag + result + "</color>";
                }
            }

            // The score line goes through FormatStatus only when the Text renders rich text.
            if (status.supportRichText)
            {
                score = SandboxTaskNotification.FormatStatus(score, outcome);
            }

            status.text = score + "\n" + result;
        }
    }
}
