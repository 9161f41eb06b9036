using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace QualeVo.DrivingSandbox.RockCrawl
{
    /// <summary>
    /// Scores one RCCP vehicle in the purpose-built ROCK CRAWL cell.
    /// </summary>
    /// <remarks>
    /// Drive through the gates in order from start to finish. Chassis contacts, sustained
    /// reverse travel and rollovers each cost points. Attach the component to a Rock Crawl
    /// Challenge object and assign the vehicle and its ordered gates.
    /// </remarks>
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Rock Crawl/Rock Crawl Challenge")]
    public sealed class RockCrawlChallenge : MonoBehaviour
    {
        /// <summary>
        /// Minimum interval in seconds between two contact penalties for one obstacle part.
        /// </summary>
        private const float ContactCooldown = 0.2f;

        /// <summary>
        /// Forward speed in m/s below which reverse travel may become a penalty.
        /// </summary>
        private const float ReverseStartSpeed = -0.55f;

        /// <summary>
        /// Forward speed in m/s above which one reverse penalty may be counted.
        /// </summary>
        private const float ReverseEndSpeed = -0.15f;

        /// <summary>
        /// Seconds of continuous reverse travel required for one penalty.
        /// </summary>
        private const float ReverseStartTime = 0.25f;

        /// <summary>
        /// Seconds of continuous forward travel required before another reverse penalty.
        /// </summary>
        private const float ReverseEndTime = 0.35f;

        /// <summary>
        /// Up-vector tilt in degrees that counts as a rollover.
        /// </summary>
        private const float RolloverTilt = 85f;

        /// <summary>
        /// Up-vector tilt in degrees below which another rollover may be counted.
        /// </summary>
        private const float RecoveryTilt = 55f;

        [Header("Vehicle")]
        [SerializeField]
        [Tooltip("The RCCP vehicle scored on this course.")]
        private RCCP_CarController vehicle;

        [Header("Rules")]
        [SerializeField]
        [Min(0f)]
        [Tooltip("Minimum impulse in N·s for a chassis contact penalty.")]
        private float minimumContactImpulse = 12f;

        [Header("Course")]
        [SerializeField]
        [Tooltip("Gates in the order the vehicle must cross them.")]
        private RockCrawlGate[] gates;

        [SerializeField]
        [Tooltip("Vehicle pose used by Retry. If empty, Retry returns the vehicle to the pose where the attempt started.")]
        private Transform retrySpawn;

        [Header("Events")]
        [SerializeField]
        [Tooltip("Called once per attempt after the last gate and final score.")]
        private UnityEvent onFinished = new UnityEvent();

        /// <summary>
        /// Last counted contact time per touched collider, used for the contact cooldown.
        /// </summary>
        private readonly Dictionary<Collider, float> lastContactTimes
            = new Dictionary<Collider, float>();

        /// <summary>
        /// Rigidbody used for gate-plane and rollover measurements.
        /// </summary>
        private Rigidbody body;

        /// <summary>
        /// Rigidbody position from the previous FixedUpdate, used for swept gate crossings.
        /// </summary>
        private Vector3 previousPosition;

        /// <summary>
        /// Set false whenever a swept path would be meaningless, so the next step only records the
        /// position.
        /// </summary>
        private bool havePreviousPosition;

        /// <summary>
        /// True while the current reverse-travel penalty remains active.
        /// </summary>
        private bool reversing;

        /// <summary>
        /// Counts seconds of reverse travel before a penalty, or of forward travel before the next
        /// one, depending on reversing.
        /// </summary>
        private float reverseTime;

        /// <summary>
        /// True after a counted rollover until the tilt falls back to the recovery angle.
        /// </summary>
        private bool rolled;

        /// <summary>
        /// Pose where the current attempt began, used when retry has no dedicated spawn.
        /// </summary>
        private Vector3 startPosition;

        /// <summary>
        /// Pairs with startPosition as the retry pose.
        /// </summary>
        private Quaternion startRotation;

        /// <summary>
        /// Last setup problem printed in the Console, so editor field changes can correct it.
        /// </summary>
        private string reportedProblem;

        /// <summary>
        /// Current missing reference or course setup problem; null when the attempt can be scored.
        /// </summary>
        private string setupProblem;

        /// <summary>
        /// Current course vehicle. Assigning a new vehicle resets the attempt.
        /// </summary>
        public RCCP_CarController Vehicle
        {
            get { return vehicle; }
            set
            {
                vehicle = value;
                // The setter resets progress so scores never carry over between vehicles.
                ResetAttempt();
            }
        }

        /// <summary>
        /// Total gate count for the course banner.
        /// </summary>
        public int GateCount => gates?.Length ?? 0;

        /// <summary>
        /// Number of gates crossed in order during this attempt.
        /// </summary>
        public int GatesPassed { get; private set; }

        /// <summary>
        /// Number of contact events between non-wheel vehicle colliders and other colliders.
        /// </summary>
        public int ChassisContacts { get; private set; }

        /// <summary>
        /// Number of starts of sustained reverse travel.
        /// </summary>
        public int ReverseEpisodes { get; private set; }

        /// <summary>
        /// Number of inversion episodes crossing the rollover threshold.
        /// </summary>
        public int Rollovers { get; private set; }

        /// <summary>
        /// Score: 100 minus eight, five, and thirty per penalty, never below zero.
        /// </summary>
        public int Score => Mathf.Max(0, 100 - 8 * ChassisContacts - 5 * ReverseEpisodes - 30 * Rollovers);

        /// <summary>
        /// True when the configured vehicle, rigidbody, and complete gate list can score an attempt.
        /// </summary>
        public bool IsReady { get; private set; }

        /// <summary>
        /// True after every configured gate has been crossed in order.
        /// </summary>
        public bool Finished => IsReady && GatesPassed == GateCount;

        /// <summary>
        /// Gate that must be crossed next, or null after finish or without a complete course.
        /// </summary>
        public RockCrawlGate NextGate
        {
            get
            {
                if (!IsReady || Finished)
                {
                    return null;
                }

                // Valid because IsReady guarantees a full, non-null gate list and Finished
                // excludes GatesPassed equal to the count.
                return gates[GatesPassed];
            }
        }

        /// <summary>
        /// Unity event invoked once after the final gate; the HUD listens for it.
        /// </summary>
        public UnityEvent OnFinished => onFinished;

        /// <summary>
        /// Subscribes the chassis-contact penalty callback.
        /// </summary>
        private void OnEnable()
        {
            // Reset runs before subscribing so no contact is scored against stale state.
            ResetAttempt();
            RCCP_Events.OnRCCPCollisionEnter += CountChassisContact;
        }

        /// <summary>
        /// Unsubscribes the RCCP static event when the scorer turns off.
        /// </summary>
        private void OnDisable()
        {
            // The RCCP event is static, so without this a disabled or destroyed scorer would still
            // receive callbacks.
            RCCP_Events.OnRCCPCollisionEnter -= CountChassisContact;
        }

        /// <summary>
        /// Clears all progress and records the current vehicle pose as the retry pose.
        /// Call after assigning a different vehicle through <see cref="Vehicle"/>.
        /// </summary>
        public void ResetAttempt()
        {
            GatesPassed = 0;
            ChassisContacts = 0;
            ReverseEpisodes = 0;
            Rollovers = 0;
            lastContactTimes.Clear();
            havePreviousPosition = false;
            reversing = false;
            reverseTime = 0f;
            rolled = false;
            body = vehicle ? vehicle.Rigid : null;
            setupProblem = FindSetupProblem();
            IsReady = setupProblem == null;
            if (IsReady)
            {
                // The attempt's retry pose is the rigidbody pose at reset, not the transform,
                // matching what Transport restores.
                startPosition = body.position;
                startRotation = body.rotation;
            }
        }

        /// <summary>
        /// Returns the vehicle to the retry pose and clears all scoring state.
        /// Does nothing while a replay is active.
        /// </summary>
        public void Retry()
        {
            if (RCCP.IsReplayActive || !IsReady)
            {
                return;
            }

            Vector3 position = retrySpawn ? retrySpawn.position : startPosition;
            Quaternion rotation = retrySpawn ? retrySpawn.rotation : startRotation;
            RCCP.Transport(vehicle, position, rotation, true);
            // ResetAttempt records the pose as read back from the body, so the intended pose is
            // written again to keep the retry pose exact.
            ResetAttempt();
            startPosition = position;
            startRotation = rotation;
        }

        /// <summary>
        /// Reports the first missing reference or gate in a designer-facing Console sentence.
        /// </summary>
        private string FindSetupProblem()
        {
            string owner = $"Rock Crawl Challenge on '{name}':";
            if (!vehicle)
            {
                return $"{owner} Vehicle is not assigned. Drag the RCCP vehicle from the Hierarchy.";
            }

            // A prefab asset has no valid scene; scoring it would read a body that never moves.
            if (!vehicle.gameObject.scene.IsValid())
            {
                return $"{owner} Vehicle refers to a prefab asset. Drag the vehicle from the Hierarchy.";
            }

            if (!body)
            {
                return $"{owner} Vehicle has no Rigidbody. Assign a complete RCCP vehicle.";
            }

            if (GateCount == 0)
            {
                return $"{owner} Gates is empty. Add the Rock Crawl Gate objects in driving order.";
            }

            for (int i = 0; i < gates.Length; i++)
            {
                if (!gates[i])
                {
                    return $"{owner} Gates element {i} is empty. Assign a Rock Crawl Gate or remove the element.";
                }

                // A duplicate gate could be crossed twice in one step and would make progress
                // ambiguous.
                for (int j = 0; j < i; j++)
                {
                    if (gates[i] == gates[j])
                    {
                        return $"{owner} Gates elements {j} and {i} are the same gate '{gates[i].name}'. Assign each gate once.";
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Samples the rigidbody path and counts each gate at most once per fixed step.
        /// Sampling pauses while a replay is active.
        /// </summary>
        private void FixedUpdate()
        {
            // Each problem is logged once, and again after an editor change replaces it; null
            // clears the record.
            if (setupProblem != reportedProblem)
            {
                reportedProblem = setupProblem;
                if (setupProblem != null)
                {
                    Debug.LogWarning(setupProblem, this);
                }
            }

            if (!IsReady || Finished || !vehicle || !body)
            {
                return;
            }

            if (RCCP.IsReplayActive)
            {
                // Replay moves the body without driving, so the sweep is broken and the reverse
                // timer restarts.
                havePreviousPosition = false;
                reverseTime = 0f;
                return;
            }

            Vector3 position = body.position;
            Vector3 velocity = body.linearVelocity;
            // The previous sample is read before being overwritten, so the segment runs from the
            // last step to this one.
            Vector3 previous = previousPosition;
            previousPosition = position;
            bool haveMotion = havePreviousPosition;
            havePreviousPosition = true;

            CountReverse(Vector3.Dot(velocity, body.rotation * Vector3.forward));
            CountRollover(Vector3.Angle(body.rotation * Vector3.up, Vector3.up));

            // The path may be three times the step distance, at least 0.5 m; at 10 m/s and 0.02 s
            // that is 0.6 m.
            float maximumPathLength = Mathf.Max(0.5f, velocity.magnitude
                                                      * Time.fixedDeltaTime * 3f);
            if (!haveMotion || (position - previous).sqrMagnitude > maximumPathLength * maximumPathLength)
            {
                // Teleports and solver corrections have no meaningful gate path.
                return;
            }

            float fraction = -1f;
            RockCrawlGate gate = NextGate;
            // Several gates may be crossed in one step, but each must lie farther along the
            // segment than the one before, keeping the order of crossings.
            while (gate && gate.TryGetCrossing(previous, position, out float gateFraction) && gateFraction > fraction)
            {
                fraction = gateFraction;
                GatesPassed++;
                if (Finished)
                {
                    // Return after the event so the finished course never reads NextGate again in
                    // this step.
                    onFinished.Invoke();
                    return;
                }

                gate = NextGate;
            }
        }

        /// <summary>
        /// Counts one reverse penalty when sustained reverse travel begins, and allows the next
        /// one only after the vehicle has stopped reversing for a while.
        /// </summary>
        private void CountReverse(float forwardSpeed)
        {
            if (!reversing)
            {
                // A reverse gear with speed above -0.55 m/s, or any forward gear, resets the
                // timer, so brief creeping is free.
                if (vehicle.direction >= 0 || forwardSpeed > ReverseStartSpeed)
                {
                    reverseTime = 0f;
                    return;
                }

                reverseTime += Time.fixedDeltaTime;
                if (reverseTime >= ReverseStartTime)
                {
                    ReverseEpisodes++;
                    reversing = true;
                    reverseTime = 0f;
                }

                return;
            }

            // Between -0.55 and -0.15 m/s the episode counts as ended; the two thresholds keep
            // speed noise from adding penalties.
            if (vehicle.direction < 0 && forwardSpeed < ReverseEndSpeed)
            {
                reverseTime = 0f;
                return;
            }

            reverseTime += Time.fixedDeltaTime;
            if (reverseTime >= ReverseEndTime)
            {
                reversing = false;
                reverseTime = 0f;
            }
        }

        /// <summary>
        /// Counts one rollover penalty per crossing of the threshold angle. The band between
        /// the threshold and the recovery angle keeps one rollover from being counted twice.
        /// </summary>
        private void CountRollover(float tilt)
        {
            if (tilt >= RolloverTilt && !rolled)
            {
                Rollovers++;
                rolled = true;
            }
            else if (tilt <= RecoveryTilt)
            {
                rolled = false;
            }
        }

        /// <summary>
        /// Counts non-wheel collision geometry of the vehicle whose RCCP event impulse exceeds
        /// the threshold. Several contact points from one event count once, and repeated
        /// contacts with the same collider within the cooldown are merged.
        /// </summary>
        private void CountChassisContact(RCCP_CarController source, Collision collision)
        {
            if (!IsReady
                || Finished
                || !body
                || source != vehicle
                || RCCP.IsReplayActive
                || collision.impulse.sqrMagnitude < minimumContactImpulse * minimumContactImpulse)
            {
                return;
            }

            for (int i = 0; i < collision.contactCount; i++)
            {
                ContactPoint contact = collision.GetContact(i);
                Collider part = contact.thisCollider;
                Collider other = contact.otherCollider;
                // Only the vehicle's own rigid non-wheel colliders count, so tyre contact with
                // rocks is never penalized.
                if (!part
                    || !other
                    || part.attachedRigidbody != body
                    || part is WheelCollider
                    || part.GetComponentInParent<RCCP_WheelCollider>())
                {
                    continue;
                }

                float time = Time.fixedTime;
                // The cooldown is keyed by the other collider, so grinding along one rock counts
                // once per 0.2 s.
                if (!lastContactTimes.TryGetValue(other, out float lastTime)
                    || time - lastTime >= ContactCooldown)
                {
                    lastContactTimes[other] = time;
                    ChassisContacts++;
                }

                // Returning after the first qualifying point counts an event at most once, however
                // many points it has.
                return;
            }
        }
    }
}
