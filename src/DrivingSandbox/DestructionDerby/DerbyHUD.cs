/*
 * Mirrors a derby match's clock, player integrity, score, rival count and round status into
 * optional UGUI labels, and shows short-lived points and knockout messages. OnEnable subscribes to
 * the match's scoring, knockout and reset events, and OnDisable unsubscribes from them. LateUpdate
 * polls the match every frame and rewrites a label only when its rounded value differs from a
 * cached "shown" copy. Feedback expiry runs on unscaled time, so messages still time out while the
 * game is frozen. An optional overlay being active sets Time.timeScale to 0, and the earlier scale
 * comes back when it closes or the HUD is disabled.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QualeVo.DrivingSandbox.DestructionDerby
{
    /// <summary>
    /// Visual-only presentation for a DerbyMatch: round clock, player integrity, rival count
    /// and the round result. Every element is optional, and assigning only the match is enough
    /// for a functional HUD. Scene checklist: create a UGUI Canvas, add an Event System,
    /// and assign a matching Derby Match in the Hierarchy.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Destruction Derby/Derby HUD")]
    public sealed class DerbyHUD : MonoBehaviour
    {
        [Header("References")]
        [SerializeField, Tooltip("The derby match to display.")] private DerbyMatch match;
        [SerializeField, Tooltip("Optional banner for the task result.")] private SandboxTaskNotification resultNotification;

        [Header("UI")]
        [SerializeField, Tooltip("Round state or result label.")] private Text status;
        [SerializeField, Tooltip("Round clock label.")] private Text timer;
        [SerializeField, Tooltip("Player integrity percentage label.")] private Text integrity;
        [SerializeField, Tooltip("Player points label.")] private Text score;
        [SerializeField, Tooltip("Number of surviving opponents.")] private Text rivals;
        [SerializeField, Tooltip("Restarts the round from the grid.")] private Button retry;
        [Header("Optional UI")]
        [SerializeField, Tooltip("Optional filled image for player integrity.")] private Image integrityBar;
        [SerializeField, Tooltip("Optional panel shown while points or knockout messages are visible.")] private GameObject feedbackPanel;
        [SerializeField, Tooltip("Optional temporary label for points earned in an impact.")] private Text pointsGain;
        [SerializeField, Tooltip("Optional label for recent driver knockouts.")] private Text knockoutFeed;
        [SerializeField, Tooltip("Optional object, such as an Info overlay. While it is active " +
                                 "in the hierarchy, Time.timeScale is 0 and the round pauses.")]
        private GameObject pauseWhileOpen;
        /// <summary>
        /// The knockout feed holds at most this many names, and a new knockout pushes out the
        /// oldest one.
        /// </summary>
        private const int MaxKnockouts = 3;
        private const float PointsSeconds = 2f;
        private const float KnockoutSeconds = 4f;
        /// <summary>
        /// Each entry pairs a driver name with its unscaled expiry time. Entries are queued in
        /// arrival order with one fixed lifetime, so expiry times only ascend and ExpireFeedback
        /// needs to check just the front.
        /// </summary>
        private readonly Queue<(string Name, float Until)> knockouts = new Queue<(string, float)>(MaxKnockouts);
        private readonly StringBuilder knockoutText = new StringBuilder();
        /// <summary>
        /// gainFrame starts at -1, which never equals Time.frameCount, so the first scoring event
        /// always starts a fresh total.
        /// </summary>
        private int gainPoints, gainFrame = -1;
        private float gainExpiresAt;
        /// <summary>
        /// -1 cast to the enum makes the first comparison in UpdateStatus fail, provided no
        /// DerbyState member has that value. ResetFeedback restores it to force a rewrite after a
        /// reset.
        /// </summary>
        private DerbyState shownState = (DerbyState)(-1);
        private DerbyResult shownResult;
        /// <summary>
        /// -1 forces the first LateUpdate to write each label, because the polled counts and
        /// percentages it is compared against are not negative.
        /// </summary>
        private int shownCountdown = -1, shownTime = -1, shownIntegrity = -1, shownScore = -1, shownRivals = -1;
        private bool warnedMissingMatch;
        private bool pausedByHud;
        /// <summary>
        /// This holds the scale in effect when the overlay opened, so a slow-motion scale such as
        /// 0.5 comes back as 0.5 and not as 1.
        /// </summary>
        private float timeScaleBeforePause = 1f;

        private void Start()
        {
            if (!EventSystem.current)
                Debug.LogWarning($"Derby HUD on '{name}': the scene has no EventSystem, so the HUD buttons do not respond. " +
                                 "Add GameObject > UI > Event System.", this);
        }

        private void OnEnable()
        {
            // Adding the listener here and removing it in OnDisable keeps repeated enable cycles
            // from stacking duplicate Retry calls.
            if (retry) retry.onClick.AddListener(Retry);
            if (match)
            {
                match.PointsScored += OnPointsScored;
                match.DriverKnockedOut += OnDriverKnockedOut;
                match.RoundReset += ResetFeedback;
            }
            else
            {
                if (status) status.text = "ASSIGN THE MATCH ON THIS HUD";
                // The flag is never cleared, so the warning appears at most once per component,
                // even across re-enables.
                if (!warnedMissingMatch)
                {
                    warnedMissingMatch = true;
                    Debug.LogWarning($"Derby HUD on '{name}': Match is not assigned. Drag the Derby Match object " +
                                     "from the Hierarchy into Match.", this);
                }
            }
            // This runs even without a match, which clears leftover feedback and makes the next
            // status pass rewrite the label.
            ResetFeedback();
        }

        private void OnDisable()
        {
            if (pausedByHud) Resume();   // never leave the game frozen with the HUD
            if (retry) retry.onClick.RemoveListener(Retry);
            if (match)
            {
                match.PointsScored -= OnPointsScored;
                match.DriverKnockedOut -= OnDriverKnockedOut;
                match.RoundReset -= ResetFeedback;
            }
        }

        private void LateUpdate()
        {
            // UpdatePause runs before the match check, so the pause overlay still freezes time on
            // a HUD that has no match.
            UpdatePause();
            if (!match) return;
            // Rounding up means 61.3 seconds shows as "01:02", and "00:00" appears only once no
            // time is left.
            var seconds = Mathf.CeilToInt(match.SecondsRemaining);
            if (timer && seconds != shownTime)
            {
                shownTime = seconds;
                timer.text = $"{seconds / 60:00}:{seconds % 60:00}";
            }
            // Rounding up shows an integrity of 0.004 as 1%, so 0% appears only at exactly zero.
            var percent = Mathf.CeilToInt(match.PlayerIntegrity * 100f);
            if (integrity && percent != shownIntegrity)
            {
                shownIntegrity = percent;
                integrity.text = $"{percent}%";
            }
            // The bar takes the raw fraction every frame without caching, unlike the text labels.
            if (integrityBar) integrityBar.fillAmount = match.PlayerIntegrity;
            if (score && match.Score != shownScore)
            {
                shownScore = match.Score;
                score.text = shownScore.ToString();
            }
            var remaining = match.RivalsRemaining;
            if (rivals && remaining != shownRivals)
            {
                shownRivals = remaining;
                rivals.text = remaining.ToString();
            }
            // Retry stays disabled during Setup and while a replay is playing.
            if (retry) retry.interactable = match.State != DerbyState.Setup && !RCCP.IsReplayActive;
            UpdateStatus();
            ExpireFeedback();
        }

        private void UpdatePause()
        {
            // activeInHierarchy also treats the overlay as closed when a parent is deactivated.
            var open = pauseWhileOpen && pauseWhileOpen.activeInHierarchy;
            // The pause acts only on the edge from closed to open, so the saved scale is captured
            // once and is not overwritten with 0 on later frames.
            if (open && !pausedByHud)
            {
                RCCP.CancelCrashCam();
                timeScaleBeforePause = Time.timeScale;
                Time.timeScale = 0f;
                pausedByHud = true;
            }
            else if (!open && pausedByHud)
                Resume();
        }

        private void Resume()
        {
            Time.timeScale = timeScaleBeforePause;
            pausedByHud = false;
        }

        private void UpdateStatus()
        {
            // The rounded countdown is part of the cache key, so "START IN 3" becomes "START IN 2"
            // without a state change. It also means the result banner below is set only once per
            // finished round.
            var countdown = Mathf.CeilToInt(match.CountdownRemaining);
            if (!status || (shownState == match.State && shownResult == match.Result && shownCountdown == countdown))
                return;
            shownState = match.State;
            shownResult = match.Result;
            shownCountdown = countdown;
            var outcome = SandboxTaskNotification.Outcome.None;
            string message;
            switch (shownState)
            {
                case DerbyState.Countdown:
                    message = $"START IN {countdown}";
                    break;
                case DerbyState.Running:
                    message = "RAM RIVALS. STAY IN THE ROUND.";
                    break;
                case DerbyState.Finished:
                    // Results other than Win, Loss or Draw map to Outcome.None.
                    outcome = shownResult == DerbyResult.Win ? SandboxTaskNotification.Outcome.Success
                        : shownResult == DerbyResult.Loss ? SandboxTaskNotification.Outcome.Failure
                        : shownResult == DerbyResult.Draw ? SandboxTaskNotification.Outcome.Neutral
                        : SandboxTaskNotification.Outcome.None;
                    if (resultNotification)
                    {
                        var detail = shownResult == DerbyResult.Win ? "You won the derby." :
                            shownResult == DerbyResult.Loss ? "You lost the derby." : "The derby ended in a draw.";
                        resultNotification.SetResult(outcome, detail);
                    }
                    // A named winner takes priority. Without one, a Loss reads "DERBY LOST" and
                    // any other result reads "ROUND DRAW".
                    var winnerText = match.Winner ? "WINNER: " + match.Winner.name
                        : shownResult == DerbyResult.Loss ? "DERBY LOST" : "ROUND DRAW";
                    var tieLabel = match.PlayerPlaceTied ? " (TIED)" : "";
                    var placeText = $"PLACE #{match.PlayerPlace}{tieLabel}";
                    var formatted = $"{winnerText}  |  {placeText}  |  SELECT RETRY";
                    // The formatted string is used only on labels that accept rich text. Other
                    // labels get the plain string.
                    message = status.supportRichText ? SandboxTaskNotification.FormatStatus(formatted, outcome) : formatted;
                    break;
                default:
                    // This covers Setup and any other state. A disabled match is taken as a failed
                    // arena setup.
                    message = match.enabled ? "SETTING UP THE ARENA" : "CHECK ARENA SETUP IN THE CONSOLE";
                    break;
            }
            status.text = message;
        }

        private void OnPointsScored(global::RCCP_CarController driver, int points)
        {
            // Only the player's own points during a running round are shown. This handler and the
            // knockout handler rely on the match being assigned, which holds because they
            // subscribe only when it is.
            if (!pointsGain || match.State != DerbyState.Running || driver != match.Player) return;
            // Scoring events in the same frame add up into one message, and a new frame restarts
            // the total. For example, 50 and 25 in one frame show "+75 POINTS", and 10 in a later
            // frame shows "+10 POINTS".
            if (gainFrame != Time.frameCount)
            {
                gainFrame = Time.frameCount;
                gainPoints = 0;
            }
            gainPoints += points;
            // Each new event extends the message to two unscaled seconds after the latest hit.
            gainExpiresAt = Time.unscaledTime + PointsSeconds;
            pointsGain.text = $"+{gainPoints} POINTS";
            UpdateFeedbackVisibility();
        }

        private void OnDriverKnockedOut(global::RCCP_CarController driver)
        {
            if (!knockoutFeed || !driver || match.State != DerbyState.Running) return;
            // With three names already queued, the oldest is dropped before the new one is added.
            if (knockouts.Count == MaxKnockouts) knockouts.Dequeue();
            knockouts.Enqueue((driver.name, Time.unscaledTime + KnockoutSeconds));
            UpdateKnockoutText();
            UpdateFeedbackVisibility();
        }

        private void ExpireFeedback()
        {
            var now = Time.unscaledTime;
            if (gainPoints > 0 && now >= gainExpiresAt)
            {
                gainPoints = 0;
                if (pointsGain) pointsGain.text = "";
            }
            var changed = false;
            // Popping only from the front is correct because expiry times are in ascending order.
            while (knockouts.Count > 0 && now >= knockouts.Peek().Until)
            {
                knockouts.Dequeue();
                changed = true;
            }
            if (changed) UpdateKnockoutText();
            // Visibility is recomputed every frame, so the panel hides once both the points total
            // and the feed have expired.
            UpdateFeedbackVisibility();
        }

        private void UpdateKnockoutText()
        {
            if (!knockoutFeed) return;
            knockoutText.Clear();
            foreach (var item in knockouts)
            {
                // A newline goes between entries, never before the first or after the last.
                if (knockoutText.Length > 0) knockoutText.AppendLine();
                knockoutText.Append("KNOCKOUT: ").Append(item.Name);
            }
            knockoutFeed.text = knockoutText.ToString();
        }

        private void UpdateFeedbackVisibility()
        {
            var active = gainPoints > 0 || knockouts.Count > 0;
            // SetActive is called only when the state actually changes.
            if (feedbackPanel && feedbackPanel.activeSelf != active) feedbackPanel.SetActive(active);
        }

        private void ResetFeedback()
        {
            shownState = (DerbyState)(-1);
            if (resultNotification) resultNotification.Clear();
            // Clearing the frame marker makes the next scoring event start a new total, even
            // within the same frame.
            gainFrame = -1;
            gainPoints = 0;
            knockouts.Clear();
            if (pointsGain) pointsGain.text = "";
            if (knockoutFeed) knockoutFeed.text = "";
            UpdateFeedbackVisibility();
        }

        private void Retry()
        {
            // The button is disabled during Setup and replays, but the method itself only checks
            // that a match exists.
            if (match) match.ResetRound();
        }
    }
}
