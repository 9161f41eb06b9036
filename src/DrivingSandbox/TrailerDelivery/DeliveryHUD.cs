/*
 * Turns the delivery challenge's current step into one line of UI text and offers a Retry action
 * for a HUD button. Update polls the challenge's Instruction and hold time, rewrites the Text only
 * when either changes, and reports Complete or Active to an optional result banner. Retry can
 * first place the tow vehicle and trailer on two authored poses, then asks the challenge to start
 * the delivery again. Awake and Start only log setup warnings, apart from a placeholder readout
 * when the challenge is missing.
 */
using UnityEngine;
using UnityEngine.UI;

namespace QualeVo.DrivingSandbox.TrailerDelivery
{
    /// <summary>
    /// Reads one instruction from a TrailerDeliveryChallenge and writes it to a UnityEngine.UI.Text.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Trailer Delivery/Delivery HUD")]
    public sealed class DeliveryHUD : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] [Tooltip("The delivery to display.")]
        private TrailerDeliveryChallenge challenge;

        /// <summary>
        /// The challenge is required for Update and Retry to do anything; this banner is optional
        /// and skipped when empty.
        /// </summary>
        [SerializeField] [Tooltip("Optional banner for the task result.")]
        private SandboxTaskNotification resultNotification;

        // ----- UI ---------------------------------------------------------------

        [Header("UI")]
        [SerializeField] [Tooltip("Text for the current delivery instruction.")]
        private Text readout;

        /// <summary>
        /// Kept as an editable field, unlike the other instructions, which are fixed strings in
        /// Update.
        /// </summary>
        [SerializeField] [TextArea] [Tooltip("Instruction shown while the trailer is disconnected.")]
        private string hitchInstruction = "Reverse to attach the trailer.";

        // ----- Optional reset pose ----------------------------------------------

        [Header("Optional Retry poses")]
        [SerializeField] [Tooltip("Optional pose for the tow vehicle when Retry is selected. Assign it together with Trailer Retry Spawn. Leave both empty to keep the vehicles where they are.")]
        private Transform towRetrySpawn;

        /// <summary>
        /// Used only when both spawns are set; with one of them missing, Retry leaves the rig in
        /// place and Awake logs a warning.
        /// </summary>
        [SerializeField] [Tooltip("Optional pose for the trailer when Retry is selected. Assign it together with Tow Retry Spawn.")]
        private Transform trailerRetrySpawn;

        // ----- State ------------------------------------------------------------

        private DeliveryInstruction displayed = (DeliveryInstruction)(-1);
        /// <summary>
        /// Together with the invalid starting instruction above, -1 makes the first Update that has
        /// a challenge see a change and write the readout.
        /// </summary>
        private int displayedHoldTenths = -1;

        private void Start()
        {
            if (!UnityEngine.EventSystems.EventSystem.current)
                Debug.LogWarning($"Delivery HUD on '{name}': the scene has no EventSystem, so the HUD buttons do not respond. Add GameObject > UI > Event System.", this);
        }

        private void Awake()
        {
            if (!challenge)
            {
                Debug.LogWarning($"Delivery HUD on '{name}': Challenge is not assigned. Drag the Trailer Delivery from the Hierarchy to Challenge.", this);
                if (readout) readout.text = "ASSIGN THE CHALLENGE ON THIS HUD";
            }
            if (!readout)
                Debug.LogWarning($"Delivery HUD on '{name}': Readout is not assigned. Assign the instruction Text to Readout.", this);
            // Exclusive or is true exactly when one spawn is set and the other is not.
            if (((towRetrySpawn != null) ^ (trailerRetrySpawn != null)))
                Debug.LogWarning($"Delivery HUD on '{name}': only one Retry Spawn is assigned, so Retry does not move the vehicles. Assign both Tow Retry Spawn and Trailer Retry Spawn, or clear both.", this);
        }

        private void Update()
        {
            if (!challenge || !readout) return;

            var instruction = challenge.Instruction;
            // The hold countdown has to tick every tenth of a second, so the instruction alone is not
            // enough to decide whether the readout needs rewriting.
            int heldTenths = instruction == DeliveryInstruction.Hold ? Mathf.FloorToInt(challenge.HeldSeconds * 10f) : 0;
            // Example: HeldSeconds 1.27 gives 12 tenths, shown as 1.2; the text is rewritten again
            // only at 13 tenths or on an instruction change. Outside Hold the tenths stay 0, so
            // only instruction changes count.
            if (displayed == instruction && displayedHoldTenths == heldTenths) return;
            displayed = instruction;
            displayedHoldTenths = heldTenths;

            // Every instruction other than Complete, including Ready, is reported as an active
            // task.
            var outcome = instruction == DeliveryInstruction.Complete
                ? SandboxTaskNotification.Outcome.Complete
                : SandboxTaskNotification.Outcome.Active;
            // Only reached on a readout change, so the banner is not updated every frame.
            if (resultNotification) resultNotification.SetResult(outcome, "Trailer delivered.");

            string message = instruction switch
            {
                DeliveryInstruction.Hitch       => hitchInstruction,
                DeliveryInstruction.ExitBay     => "Pull forward out of the bay, then reverse in.",
                DeliveryInstruction.EnterBay    => "Reverse until the trailer is fully inside the bay.",
                DeliveryInstruction.Align       => "Point the trailer front in the bay's marked direction.",
                DeliveryInstruction.Stop        => "Stop both the tow car and trailer.",
                DeliveryInstruction.Hold        => $"Hold position   {heldTenths / 10f:0.0} / {challenge.HoldDuration:0.##} s",
                DeliveryInstruction.Complete    => "DELIVERY COMPLETE",
                _                               => "Ready for delivery",
            };
            // Status formatting is applied only when the Text renders rich text, so a plain Text
            // never shows raw tags.
            readout.text = readout.supportRichText ? SandboxTaskNotification.FormatStatus(message, outcome) : message;
        }

        // Retry -----------------------------------------------------------------

        /// <summary>
        /// Assigned to the HUD Retry button. Optionally snaps the vehicles back onto their retry
        /// poses first, so the same run can be attempted again without reloading the scene.
        /// </summary>
        public void Retry()
        {
            if (!challenge) return;
            // The rig is moved only with both poses assigned and no RCCP replay running; the
            // delivery restarts either way.
            if (towRetrySpawn && trailerRetrySpawn && !RCCP.IsReplayActive) ResetRig(challenge.TowVehicle, challenge.Trailer);
            challenge.StartDelivery();
        }

        private void ResetRig(RCCP_CarController vehicle, RCCP_TrailerController trailer)
        {
            if (!vehicle || !trailer) return;
            // Stops without moving anything if either object is not in a loaded scene, as with a
            // prefab asset, or the trailer has no Rigidbody.
            if (!vehicle.gameObject.scene.IsValid() || !trailer.gameObject.scene.IsValid() || !trailer.TryGetComponent(out Rigidbody trailerBody)) return;

            // The hitch is released before either body is moved, so the two can be placed on
            // separate poses.
            if (vehicle.ConnectedTrailer) vehicle.ConnectedTrailer.DetachTrailer();

            RCCP.Transport(vehicle, towRetrySpawn.position, towRetrySpawn.rotation, true);

            // Zero both kinds of velocity, or the trailer reappears still swinging.
            trailerBody.linearVelocity = Vector3.zero;
            trailerBody.angularVelocity = Vector3.zero;
            trailerBody.position = trailerRetrySpawn.position;
            trailerBody.rotation = trailerRetrySpawn.rotation;
            // Writes the new body pose to its Transform immediately instead of waiting for the
            // next physics sync.
            trailerBody.PublishTransform();
        }
    }
}
