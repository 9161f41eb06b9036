using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// AI driver of a vehicle. It drives only through the vehicle's RCCP_Input, with the same controls a player has:
    /// each physics step it picks the point to head for (the next corner of a NavMesh path to its target, or its next
    /// waypoint), steers at it, holds a speed it can turn at, slows down in brake zones, and backs out when it is
    /// stuck. Put it under the vehicle's other add-ons.
    /// </summary>
    [DefaultExecutionOrder(-20)]
    [DisallowMultipleComponent]
    [MovedFrom(true, "", null, null)]
    public class RCCP_AI : RCCP_Component
    {
        /// <summary>
        /// What the AI drives toward.
        /// </summary>
        public enum BehaviourType
        {
            /// <summary>Drives along the waypoints in order, then starts over.</summary>
            FollowWaypoints,
            /// <summary>Drives at the target along the NavMesh, to ram it.</summary>
            ChaseTarget
        }

        [Tooltip("Follow Waypoints drives along the waypoints; Chase Target drives at the target along the NavMesh.")]
        public BehaviourType behaviour = BehaviourType.ChaseTarget;

        [Tooltip("The object to chase in Chase Target. Without one the AI holds still.")]
        public Transform target;

        [Tooltip("The waypoints to drive along in Follow Waypoints, in order.")]
        public List<RCCP_Waypoint> waypoints = new List<RCCP_Waypoint>();

        [Tooltip("A waypoint counts as reached within this distance, in metres.")]
        [Min(0.5f)]
        public float waypointReachDistance = 6f;

        [Tooltip("Top speed of the AI in km/h.")]
        [Min(1f)]
        public float maximumSpeed = 80f;

        [Tooltip("Speed in km/h the AI slows to when its aim point lies square to its side or behind it.")]
        [Min(1f)]
        public float corneringSpeed = 25f;

        [Tooltip("The angle in degrees between the vehicle's heading and its aim point that takes full steering.")]
        [Range(5f, 90f)]
        public float fullSteerAngle = 30f;

        [Tooltip("If on, the AI backs out when it has been held up with the throttle open for Stuck time.")]
        public bool checkStuck = true;

        [Tooltip("Seconds under 3 km/h with the throttle open before the AI counts as stuck.")]
        [Min(0.1f)]
        public float stuckTime = 2f;

        [Tooltip("Seconds the AI backs out for once stuck, the half second the gearbox takes to select reverse included.")]
        [Min(0.1f)]
        public float reverseTime = 2f;

        /// <summary>
        /// Set to hold the vehicle still.
        /// </summary>
        [System.NonSerialized] public bool stopNow;

        /// <summary>
        /// True while the AI backs out; clear it to stop backing out.
        /// </summary>
        [System.NonSerialized] public bool reverseNow;

        private readonly RCCP_Inputs inputs = new RCCP_Inputs();
        private readonly NavMeshPath path = new NavMeshPath();
        private Vector3[] corners = new Vector3[0];
        private float nextPathTime, stuckTimer, reverseTimer;
        private int waypointIndex;
        private RCCP_AIBrakeZone brakeZone;

        public override void OnDisable()
        {
            base.OnDisable();

            if (CarController && CarController.Inputs)
                CarController.Inputs.DisableOverrideInputs();

            RCCP_Events.Event_OnRCCPAIDestroyed(CarController);
        }

        /// <summary>
        /// Starts over: no path, no stuck or reverse state, no brake zone, the first waypoint.
        /// </summary>
        public void Reload()
        {
            corners = new Vector3[0];
            nextPathTime = stuckTimer = reverseTimer = 0f;
            waypointIndex = 0;
            brakeZone = null;
            reverseNow = false;
        }

        /// <summary>
        /// The vehicle is in a brake zone; it holds the zone's speed until it leaves.
        /// </summary>
        public void EnteredBrakeZone(RCCP_AIBrakeZone zone)
        {
            brakeZone = zone;
        }

        public void ExitedBrakeZone()
        {
            brakeZone = null;
        }

        private void FixedUpdate()
        {
            RCCP_CarController car = CarController;

            if (car == null || car.Inputs == null)
                return;

            inputs.Reset();

            if (!stopNow && AimPoint(car, out Vector3 aim, out float speedLimit))
                Drive(car, aim, speedLimit);
            else
                Hold(car);

            car.Inputs.OverrideInputs(inputs);
        }

        /// <summary>
        /// The point to head for now and the speed limit there (0 for none); false when there is nowhere to go.
        /// </summary>
        private bool AimPoint(RCCP_CarController car, out Vector3 aim, out float speedLimit)
        {
            aim = Vector3.zero;
            speedLimit = 0f;
            Vector3 position = car.transform.position;

            if (behaviour == BehaviourType.FollowWaypoints)
            {
                if (waypoints.Count == 0)
                    return false;

                waypointIndex %= waypoints.Count;
                RCCP_Waypoint waypoint = waypoints[waypointIndex];

                if (waypoint && Flat(waypoint.transform.position - position).magnitude < waypointReachDistance)
                    waypoint = waypoints[waypointIndex = (waypointIndex + 1) % waypoints.Count];

                if (!waypoint)
                    return false;

                aim = waypoint.transform.position;
                speedLimit = waypoint.targetSpeed;
                return true;
            }

            if (!target)
                return false;

            // The path is planned again twice a second; off the NavMesh the AI heads straight at the target.
            if (Time.time >= nextPathTime)
            {
                nextPathTime = Time.time + 0.5f;
                corners = NavMesh.CalculatePath(position, target.position, NavMesh.AllAreas, path) ? path.corners : new Vector3[0];
            }

            aim = target.position;

            // The first corner more than a few metres ahead; the last one is the target itself.
            for (int i = 1; i < corners.Length - 1; i++)
            {
                if (Flat(corners[i] - position).magnitude > 3f)
                {
                    aim = corners[i];
                    break;
                }
            }

            return true;
        }

        private void Drive(RCCP_CarController car, Vector3 aim, float speedLimit)
        {
            Vector3 local = car.transform.InverseTransformPoint(aim);
            float angle = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float steer = Mathf.Clamp(angle / fullSteerAngle, -1f, 1f);
            float speed = car.speed;

            if (reverseNow)
            {
                // Backing out: the brake control drives backwards once the gearbox is in reverse, and the opposite
                // lock swings the nose toward the aim point.
                inputs.brakeInput = 1f;
                inputs.steerInput = -steer;
                reverseTimer -= Time.fixedDeltaTime;

                if (reverseTimer <= 0f)
                {
                    reverseNow = false;
                    stuckTimer = 0f;
                }

                return;
            }

            float desired = Mathf.Lerp(maximumSpeed, corneringSpeed, Mathf.Abs(angle) / 90f);

            if (speedLimit > 0f)
                desired = Mathf.Min(desired, speedLimit);

            if (brakeZone)
                desired = Mathf.Min(desired, brakeZone.targetSpeed);

            inputs.steerInput = steer;
            inputs.throttleInput = Mathf.Clamp01((desired - speed) / 10f);
            inputs.brakeInput = speed > desired + 5f ? Mathf.Clamp01((speed - desired) / 10f) : 0f;

            // Held up with the throttle open: a wall, a car, another car's nose.
            if (checkStuck && inputs.throttleInput > 0.5f && Mathf.Abs(speed) < 3f)
            {
                stuckTimer += Time.fixedDeltaTime;

                if (stuckTimer >= stuckTime)
                {
                    reverseNow = true;
                    reverseTimer = reverseTime;
                }
            }
            else
            {
                stuckTimer = 0f;
            }
        }

        private void Hold(RCCP_CarController car)
        {
            // The handbrake holds it; the brake only while it still rolls, so a standstill does not select reverse.
            inputs.handbrakeInput = 1f;
            inputs.brakeInput = car.absoluteSpeed > 3f ? 1f : 0f;
            stuckTimer = 0f;
        }

        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }
    }
}
