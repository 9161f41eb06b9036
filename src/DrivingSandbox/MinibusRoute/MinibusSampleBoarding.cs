/*
 * Plays a scripted boarding timeline that is derived each frame from the route challenge's state
 * instead of from a clock of its own. Start validates the setup, wraps each rear door in a
 * DoorHinge and creates one Passenger per rider of every stop. It then hands RequiredDwell and
 * BoardingComplete to the challenge as its presentation callbacks. LateUpdate reads StopsServed
 * and DwellSeconds and recomputes the doors and every rider's pose from them, so the scene follows
 * restarts and pauses without stored progress. BoardStart and LastEntry define the shift: riders
 * of the previous stop get off first, then the current stop's riders board one interval apart.
 */
using System;
using UnityEngine;
using UnityEngine.Animations;

namespace QualeVo.DrivingSandbox.MinibusRoute
{
    /// <summary>
    /// Adds passengers (their models and animation clips) and opening rear doors to the sample that ships
    /// with the Classic Minibus. Passengers wait at the curb of their stop, walk to the rear doors one after
    /// another, step in and sit. At the next stop they walk back out to its curb. The route's dwell lasts
    /// until the last passenger has entered plus the door closing time, and boarding completes once every
    /// passenger of the stop sits and both doors are latched again. Clips are sampled directly every frame,
    /// never played through an Animator.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(100)]
    [AddComponentMenu("")]
    public sealed class MinibusSampleBoarding : MonoBehaviour
    {
        /// <summary>
        /// Times are in seconds; RoadHeight is the world y used for walk points on the road.
        /// Example for a stop with three riders and nobody leaving: the doors open for 0.6, the
        /// last rider starts at 0.6 + 2 × 0.9 = 2.4 and sits at 2.4 + 2.5 + 0.8 = 5.7, so the dwell
        /// asks for 5.7 + 1.15 = 6.85.
        /// </summary>
        const float DoorOpeningTime = 0.6f, DoorClosingTime = 1.15f, WalkTime = 2.5f, StepTime = 0.8f, PassengerInterval = 0.9f, RoadHeight = -0.002f;
        /// <summary>
        /// Bus-local seat positions picked by the rider's index within its stop, which is why Start
        /// caps a stop at this many riders.
        /// </summary>
        static readonly Vector3[] Seats =
        {
            new(-0.55f, -0.133f, -1.54f), new(0.55f, -0.133f, -1.54f), new(0, -0.133f, -1.54f),
            new(-0.55f, -0.133f, -0.56f), new(0.55f, -0.133f, -0.56f), new(0, -0.133f, -0.56f), new(0.55f, -0.133f, 0.68f)
        };

        [Header("Route"), SerializeField, Tooltip("The sample route. Its Vehicle must be the Classic Minibus when Play starts.")] MinibusRouteChallenge challenge;
        [Header("Classic Minibus Rear Doors"), SerializeField, Tooltip("ConfigurableJoint of the left rear door (Door_Rear_L). It needs an RCCP_DetachablePart, a locked angular X motion and angular X limits.")] ConfigurableJoint leftDoor;
        [SerializeField, Tooltip("ConfigurableJoint of the right rear door (Door_Rear_R). It needs an RCCP_DetachablePart, a locked angular X motion and angular X limits.")] ConfigurableJoint rightDoor;
        [Header("Passengers"), SerializeField, Tooltip("Passenger models and clips. Stops use the styles in turn.")] PassengerStyle[] styles;

        RCCP_CarController minibus;
        DoorHinge left, right;
        /// <summary>
        /// groups[stop][i] is the i-th rider boarding at that stop. The rider rides until the
        /// following stop and then stays at that stop's curb.
        /// </summary>
        Passenger[][] groups;
        /// <summary>
        /// The StopsServed value seen last frame. A drop means the route restarted, and the open
        /// doors are snapped shut.
        /// </summary>
        int previousStopsServed;
        /// <summary>
        /// Current-stop riders seated during this frame's LateUpdate; BoardingComplete compares it
        /// with the stop's passenger count.
        /// </summary>
        int visualPassengersBoarded;

        [Serializable] sealed class PassengerStyle
        {
            [SerializeField, Tooltip("Passenger model to instantiate.")] internal GameObject model;
            [SerializeField, Tooltip("Looping clip while the passenger waits at the curb.")] internal AnimationClip idle;
            [SerializeField, Tooltip("Looping clip while the passenger walks between the curb and the rear doors.")] internal AnimationClip walk;
            [SerializeField, Tooltip("Clip for the step into or out of the rear doors.")] internal AnimationClip step;
            [SerializeField, Tooltip("Clip sampled at its last frame while the passenger sits in the bus.")] internal AnimationClip seated;
            [SerializeField, Tooltip("Uniform scale of the model. Must be above zero.")] internal float scale;
            internal bool Ready => model && idle && walk && step && seated && scale > 0;
        }

        void Start()
        {
            if (!challenge) { Disable("Challenge is not assigned. Assign the Minibus Route Challenge of the sample route."); return; }
            if (!challenge.Vehicle) { Disable("the challenge has no Vehicle when Play starts. Assign the Classic Minibus to Vehicle on the challenge."); return; }
            if (!leftDoor || !rightDoor) { Disable("Left Door or Right Door is not assigned. Assign the ConfigurableJoint of Door_Rear_L and Door_Rear_R on the Classic Minibus."); return; }
            // This is -1 when styles is null or every style is usable; otherwise it is the first
            // bad index, named in the warning.
            int invalidStyle = styles == null ? -1 : Array.FindIndex(styles, style => style == null || !style.Ready);
            if (styles == null || styles.Length == 0 || invalidStyle >= 0)
            {
                Disable(invalidStyle >= 0 ? $"Styles element {invalidStyle} needs a Model, the Idle, Walk, Step and Seated clips and a Scale above zero."
                                         : "Styles is empty. Add at least one passenger style.");
                return;
            }
            // Each hinge captures its closed pose and drive settings now, so the doors must be
            // closed and locked when Start runs.
            left = new DoorHinge(leftDoor); right = new DoorHinge(rightDoor);
            if (!left.Ready || !right.Ready) { Disable((left.Ready ? "Right Door" : "Left Door") + " needs an RCCP_DetachablePart, a Rigidbody, a Connected Body, a locked Angular X Motion and angular X limits. Enable Lock At Start on the detachable part."); return; }
            minibus = challenge.Vehicle;

            // group capacity is checked before any passenger model exists, so a bad stop list
            // leaves nothing in the scene and the whole shift keeps the plain dwell
            groups = new Passenger[challenge.StopCount][];
            // Setting groups to null before Disable keeps OnEnable from attaching the callbacks to
            // a half-built setup.
            for (int stopIndex = 0; stopIndex < groups.Length; stopIndex++)
            {
                MinibusRouteStop stop = challenge.GetStop(stopIndex);
                if (!stop) { groups = null; Disable($"Stops element {stopIndex} on the challenge is empty. Assign every stop."); return; }
                if (stop.Passengers > Seats.Length) { groups = null; Disable($"stop '{stop.StopName}' has {stop.Passengers} Passengers. The Classic Minibus sample has {Seats.Length} seats. " + $"Set Passengers to {Seats.Length} or fewer."); return; }
                groups[stopIndex] = new Passenger[stop.Passengers];
            }
            // Styles are dealt in turn across all riders of all stops. With two styles and stops
            // of 3 and 2 riders, the styles used are 0, 1, 0, then 1, 0.
            int style = 0;
            for (int stopIndex = 0; stopIndex < groups.Length; stopIndex++)
                for (int index = 0; index < groups[stopIndex].Length; index++)
                {
                    groups[stopIndex][index] = new Passenger(transform, styles[style], stopIndex, index);
                    style = (style + 1) % styles.Length;
                }
            AttachPresentation();
        }

        void Disable(string problem)
        {
            Debug.LogWarning("Minibus Sample Boarding on '" + name + "': " + problem + " The route uses the plain dwell without passengers.", this);
            // Disabling runs OnDisable at once, which has to cope with hinges and groups that do
            // not exist yet.
            enabled = false;
        }

        void OnEnable()
        {
            // The first OnEnable comes before Start, when groups is still null, so Start attaches
            // the callbacks itself; later re-enables attach them here.
            if (groups != null) AttachPresentation();
        }

        void AttachPresentation()
        {
            // The callbacks are taken only while free, so another presentation already set on the
            // challenge is never replaced.
            if (challenge.BoardingPresentationDuration == null)
            {
                challenge.BoardingPresentationDuration = RequiredDwell;
                challenge.BoardingPresentationComplete = BoardingComplete;
            }
        }

        void LateUpdate()
        {
            if (groups == null || !challenge) return;
            // Restore runs before previousStopsServed is updated, so the restart is seen on the
            // frame it happens.
            if (challenge.StopsServed < previousStopsServed) { left.Restore(); right.Restore(); }
            int servedStop = challenge.StopsServed;
            previousStopsServed = servedStop;
            // Riders are shown only while this bus is still the challenge's vehicle and no replay
            // runs; otherwise every actor is hidden.
            bool sample = minibus && minibus == challenge.Vehicle && !RCCP.IsReplayActive;
            // Outside Boarding, or while a door cannot operate, elapsed stays 0, which puts every
            // rider in a resting pose.
            float elapsed = sample && challenge.isActiveAndEnabled && challenge.State == MinibusRouteState.Boarding && DoorsWork ? challenge.DwellSeconds : 0;
            // Once the final stop is served there is no shift left, so the doors stay shut.
            float shiftEnd = servedStop < groups.Length ? LastEntry(servedStop) : 0;
            // The doors are driven open for the whole shift and start closing once the last rider
            // is seated.
            bool opening = elapsed > 0 && elapsed < shiftEnd;
            left.SetOpen(opening); right.SetOpen(opening);
            visualPassengersBoarded = 0;
            for (int stopIndex = 0; stopIndex < groups.Length; stopIndex++)
                for (int index = 0; index < groups[stopIndex].Length; index++)
                {
                    Passenger passenger = groups[stopIndex][index];
                    if (!sample) { passenger.Actor.gameObject.SetActive(false); continue; }
                    Transform vehicle = minibus.transform;
                    // Only the current stop's group moves; riders of later stops wait at their own
                    // curbs.
                    if (stopIndex >= servedStop)
                    {
                        Transform upcomingBay = challenge.GetStop(stopIndex).transform;
                        Vector3 curb = CurbPoint(upcomingBay, index, false);
                        // Boarding begins only after the previous group has left. With BoardStart
                        // 0.6, rider index 1 starts at 1.5 and sits from 4.8.
                        float arrival = elapsed - BoardStart(servedStop) - index * PassengerInterval;
                        if (stopIndex != servedStop || arrival <= 0) passenger.Wait(curb, Quaternion.LookRotation(-upcomingBay.right), vehicle.position);
                        else if (arrival >= StepTime + WalkTime) { passenger.Sit(vehicle, Seats[index]); visualPassengersBoarded++; }
                        else passenger.Travel(vehicle, upcomingBay, curb, arrival, false);
                        continue;
                    }
                    // Riders who boarded at the stop just served stay seated until the next dwell
                    // starts, and for good once the final stop is served.
                    if (stopIndex == servedStop - 1 && (elapsed <= 0 || servedStop == groups.Length)) { passenger.Sit(vehicle, Seats[index]); continue; }
                    // Riders of earlier stops get off at the stop after their own, and the curb of
                    // that stop is where they stay.
                    Transform bay = challenge.GetStop(stopIndex + 1).transform;
                    Vector3 curbPoint = CurbPoint(bay, index, true);
                    // Exiting starts when the doors have opened, one interval apart per rider.
                    // Before that the rider still sits; after StepTime + WalkTime the rider waits
                    // at the curb.
                    float elapsedAtPath = elapsed - DoorOpeningTime - index * PassengerInterval;
                    if (stopIndex != servedStop - 1 || elapsedAtPath >= StepTime + WalkTime) passenger.Wait(curbPoint, bay.rotation, vehicle.position);
                    else if (elapsedAtPath <= 0) passenger.Sit(vehicle, Seats[index]);
                    else passenger.Travel(vehicle, bay, curbPoint, elapsedAtPath, true);
                }
        }

        /// <summary>
        /// The dwell time at which the first boarding rider starts: right after the doors open, or
        /// once the previous stop's last rider has stepped out and reached the curb. With two
        /// leaving riders this is 0.6 + 0.9 + 2.5 + 0.8 = 4.8.
        /// </summary>
        float BoardStart(int stopIndex)
        {
            int previousCount = stopIndex > 0 ? groups[stopIndex - 1].Length : 0;
            return previousCount > 0 ? DoorOpeningTime + (previousCount - 1) * PassengerInterval + WalkTime + StepTime : DoorOpeningTime;
        }

        /// <summary>
        /// The time at which the shift ends. When nobody boards, the end of the exits is used, or 0
        /// when nobody boards or leaves, which RequiredDwell turns into no extra dwell.
        /// </summary>
        float LastEntry(int stopIndex)
        {
            int count = groups[stopIndex].Length;
            float boardStart = BoardStart(stopIndex);
            return count > 0 ? boardStart + (count - 1) * PassengerInterval + WalkTime + StepTime : boardStart > DoorOpeningTime ? boardStart : 0;
        }

        bool DoorsWork => left.CanOperate && right.CanOperate;

        /// <summary>
        /// The challenge receives the shift end plus the door closing time. It receives 0, the
        /// plain dwell, when the bus was swapped, a door cannot operate, or there is no shift.
        /// </summary>
        float RequiredDwell(MinibusRouteStop stop)
        {
            if (challenge.Vehicle != minibus || !DoorsWork) return 0;
            float shiftEnd = LastEntry(challenge.StopsServed);
            return shiftEnd > 0 ? shiftEnd + DoorClosingTime : 0;
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so the stop counts as complete at once with a swapped
        /// bus or an inoperable door, and otherwise only when all its riders are seated and both
        /// doors are latched.
        /// </summary>
        bool BoardingComplete(MinibusRouteStop stop) => challenge.Vehicle != minibus || !DoorsWork || visualPassengersBoarded == stop.Passengers && left.IsLatched && right.IsLatched;

        void OnDisable()
        {
            // Delegate equality compares target and method, so only callbacks set by this instance
            // are cleared.
            if (challenge && challenge.BoardingPresentationDuration == RequiredDwell)
            {
                challenge.BoardingPresentationDuration = null;
                challenge.BoardingPresentationComplete = null;
            }
            // Null-conditional because Start may disable the component before the hinges exist.
            left?.Restore(); right?.Restore();
            if (groups == null) return;
            foreach (Passenger[] stop in groups)
                if (stop != null) foreach (Passenger passenger in stop) if (passenger != null) passenger.Actor.gameObject.SetActive(false);
        }

        // bay local: boarding passengers wait in a row behind the bay, those who got off stand in a row ahead of it
        static Vector3 CurbPoint(Transform bay, int index, bool arrived)
        {
            // Bay-local x sets the row's distance from the bay and z spaces the riders. The third
            // boarding rider (index 2) stands at z = -1.9 - 1.44 = -3.34. The y is then replaced
            // by a fixed world height.
            Vector3 point = bay.TransformPoint(new Vector3(arrived ? 4.18f : 3.76f, 0,
                arrived ? .15f + .77f * index : -1.9f - .72f * index));
            point.y = .215f;
            return point;
        }

        static Vector3 RoadPoint(Transform vehicle, float x, float z)
        {
            // Bus-local x and z are flattened onto the road height, so a leaning bus does not lift
            // the walk path.
            Vector3 point = vehicle.TransformPoint(new Vector3(x, 0, z));
            point.y = RoadHeight;
            return point;
        }

        /// <summary>
        /// Walks distance along three straight legs through the first four points, then moves
        /// towards the last point with MoveTowards, which stops at it instead of overshooting. Lerp
        /// clamps, so a negative distance stays at the first point.
        /// </summary>
        static Vector3 PointOnPath(Vector3 start, Vector3 curb, Vector3 corner, Vector3 turn, Vector3 end, float distance)
        {
            float startLength = Vector3.Distance(start, curb); if (distance < startLength) return Vector3.Lerp(start, curb, distance / startLength); distance -= startLength;
            float cornerInLength = Vector3.Distance(curb, corner); if (distance < cornerInLength) return Vector3.Lerp(curb, corner, distance / cornerInLength); distance -= cornerInLength;
            float cornerOutLength = Vector3.Distance(corner, turn); if (distance < cornerOutLength) return Vector3.Lerp(corner, turn, distance / cornerOutLength);
            return Vector3.MoveTowards(turn, end, distance - cornerOutLength);
        }

        sealed class Passenger
        {
            internal readonly Transform Actor;
            readonly PassengerStyle style;
            readonly GameObject model;
            /// <summary>
            /// lane puts even-indexed riders 0.14 m to the left of the door centre line and
            /// odd-indexed riders 0.14 m to the right.
            /// </summary>
            readonly float lane, idleOffset;
            /// <summary>
            /// -1 marks that the seated pose must be sampled again; Wait and Travel set it back to
            /// -1.
            /// </summary>
            float seatedSampleTime = -1;

            internal Passenger(Transform parent, PassengerStyle style, int stop, int index)
            {
                this.style = style;
                Actor = new GameObject($"Stop {stop + 1} Passenger {index + 1}").transform;
                Actor.SetParent(parent, false);
                model = Instantiate(style.model, Actor);
                model.transform.localScale = Vector3.one * style.scale;
                lane = index % 2 == 0 ? -.14f : .14f; idleOffset = index * .31f;
            }

            internal void Wait(Vector3 point, Quaternion rotation, Vector3 vehiclePosition)
            {
                // Riders more than 55 m from the bus are hidden; the squared distance avoids a
                // square root.
                if ((point - vehiclePosition).sqrMagnitude > 55 * 55) { Actor.gameObject.SetActive(false); return; }
                Actor.gameObject.SetActive(true); Actor.SetPositionAndRotation(point, rotation);
                seatedSampleTime = -1;
                // the idle clip is sampled directly, offset per passenger so the row does not move in step
                style.idle.SampleAnimation(model, Mathf.Repeat(Time.time + idleOffset, style.idle.length));
            }

            internal void Sit(Transform vehicle, Vector3 point)
            {
                // the seated clip is sampled once at its last frame and then left as it is
                Actor.gameObject.SetActive(true); Actor.SetPositionAndRotation(vehicle.TransformPoint(point), vehicle.rotation);
                if (seatedSampleTime < 0) { seatedSampleTime = style.seated.length; style.seated.SampleAnimation(model, seatedSampleTime); }
            }

            internal void Travel(Transform vehicle, Transform bay, Vector3 curbPoint, float elapsed, bool exiting)
            {
                Actor.gameObject.SetActive(true);
                seatedSampleTime = -1;
                // The foot of the rear step on the road, in this rider's lane.
                Vector3 roadLane = RoadPoint(vehicle, lane, -3.23f);
                // boarding walks for WalkTime, then steps in for StepTime; exiting runs the same path backwards:
                // step down first, then walk out to the curb
                float walkElapsed = exiting ? WalkTime + StepTime - elapsed : elapsed;
                if (walkElapsed >= WalkTime)
                {
                    // Phase 0 is on the road and 1 is on the bus floor. Boarding at elapsed 2.9
                    // gives (2.9 - 2.5) / 0.8 = 0.5; exiting at elapsed 0.4 gives walkElapsed 2.9
                    // and the same phase.
                    float phase = (walkElapsed - WalkTime) / StepTime;
                    Vector3 seatPoint = vehicle.TransformPoint(new Vector3(lane, -.133f, -2.06f));
                    Vector3 stepPoint = Vector3.Lerp(roadLane, seatPoint, phase);
                    // Horizontal motion is linear while the height eases with SmoothStep, so the
                    // rise starts and ends gently.
                    stepPoint.y = Mathf.Lerp(roadLane.y, seatPoint.y, Mathf.SmoothStep(0, 1, phase));
                    Actor.SetPositionAndRotation(stepPoint, vehicle.rotation);
                    style.step.SampleAnimation(model, phase * style.step.length);
                    return;
                }

                Vector3 backDoor = new(1.42f, -.133f, -3.55f), backLane = new(lane, -.133f, -3.55f);
                // The first turn point is set off the curb against the bay's right axis, a little
                // further out for riders getting off.
                Vector3 start = curbPoint - bay.right * (exiting ? 1.05f : .62f); start.y = RoadHeight;
                Vector3 cornerBack = RoadPoint(vehicle, backDoor.x, backDoor.z), turn = RoadPoint(vehicle, backLane.x, backLane.z);
                // the route is a polyline; lengths precede sampling so every bend is met at constant speed
                float length = Vector3.Distance(curbPoint, start) + Vector3.Distance(start, cornerBack) + 
                    Vector3.Distance(cornerBack, turn) + Vector3.Distance(turn, roadLane);
                float distance = walkElapsed / WalkTime * length;
                Vector3 point = PointOnPath(curbPoint, start, cornerBack, turn, roadLane, distance);
                // The second sample lies 0.24 m further in the walking direction, which is
                // backwards along the path when exiting, so the rider faces where they are going.
                Vector3 ahead = PointOnPath(curbPoint, start, cornerBack, turn, roadLane, distance + (exiting ? -.24f : .24f));
                Vector3 heading = Vector3.ProjectOnPlane(ahead - point, Vector3.up);
                // Near-zero heading, for example at the path's end, falls back to the bus's
                // rotation.
                Actor.SetPositionAndRotation(point, heading.sqrMagnitude > .0001f ? Quaternion.LookRotation(heading) : vehicle.rotation);
                // The walk clip loops on the raw elapsed time in both directions.
                style.walk.SampleAnimation(model, Mathf.Repeat(elapsed, style.walk.length));
            }
        }

        sealed class DoorHinge
        {
            // While open, the door's ParentConstraint (if it was active) is switched off and the hinge
            // is driven towards its open or closed target; once it is back in its closed pose it is locked again.
            readonly ConfigurableJoint joint;
            readonly RCCP_DetachablePart part;
            readonly Rigidbody body, chassis;
            readonly ParentConstraint tiltConstraint;
            /// <summary>
            /// Records whether the constraint was active at construction, so Latch re-enables only
            /// a constraint that was on.
            /// </summary>
            readonly bool restoreConstraint;
            /// <summary>
            /// The closed pose relative to the chassis, captured at construction. SetOpen uses it
            /// to detect the closed door and Restore uses it to snap the door back.
            /// </summary>
            readonly Vector3 closedPosition;
            readonly Quaternion closedRotation, closedTarget;
            readonly JointDrive closedDrive;
            readonly RotationDriveMode closedMode;
            /// <summary>
            /// 96% of the larger-magnitude angular X limit, keeping its sign, so the target sits
            /// just inside the limit; limits of -110 and 0 give -105.6.
            /// </summary>
            readonly float openingAngle;
            /// <summary>
            /// unlatched means the joint is freed from its locked state; opening tracks which
            /// target is currently set.
            /// </summary>
            bool unlatched, opening;

            internal bool Ready => part && body && chassis && openingAngle != 0 && joint.angularXMotion == ConfigurableJointMotion.Locked;
            internal bool IsLatched => !unlatched;

            /// <summary>
            /// False once the part is broken, weakened to its loose point, disabled, or no longer
            /// jointed to the captured chassis.
            /// </summary>
            internal bool CanOperate => joint && part && part.isActiveAndEnabled && chassis && !part.Broken && part.strength > part.loosePoint && joint.connectedBody == chassis;

            internal DoorHinge(ConfigurableJoint hinge)
            {
                joint = hinge; part = hinge.GetComponent<RCCP_DetachablePart>(); body = hinge.GetComponent<Rigidbody>(); chassis = hinge.connectedBody;
                tiltConstraint = hinge.GetComponent<ParentConstraint>();
                restoreConstraint = tiltConstraint && tiltConstraint.constraintActive;
                if (chassis) { closedPosition = chassis.transform.InverseTransformPoint(hinge.transform.position); closedRotation = Quaternion.Inverse(chassis.rotation) * hinge.transform.rotation; }
                closedTarget = hinge.targetRotation; closedDrive = hinge.angularXDrive; closedMode = hinge.rotationDriveMode;
                float lowLimit = hinge.lowAngularXLimit.limit, highLimit = hinge.highAngularXLimit.limit;
                openingAngle = (Mathf.Abs(lowLimit) > Mathf.Abs(highLimit) ? lowLimit : highLimit) * .96f;
            }

            internal void SetOpen(bool open)
            {
                if (!CanOperate) return;
                // Unlatching happens once per opening; later frames only retarget the drive.
                if (open && !unlatched)
                {
                    if (restoreConstraint && tiltConstraint) tiltConstraint.constraintActive = false;
                    joint.rotationDriveMode = RotationDriveMode.XYAndZ;
                    // The spring, damper and force cap drive the door towards the target set
                    // below.
                    joint.angularXDrive = new() { positionSpring = 8000, positionDamper = 650, maximumForce = 20000 };
                    joint.angularXMotion = ConfigurableJointMotion.Limited;
                    RefreshColliders();
                    unlatched = true;
                }
                // The target is written only when the direction changes.
                if (opening != open)
                {
                    joint.targetRotation = open ? Quaternion.AngleAxis(openingAngle, Vector3.right) * closedTarget : closedTarget;
                    opening = open;
                }
                // The door relatches when it is within 0.5 degrees of the closed pose and its spin
                // relative to the chassis is at most 0.2 rad/s.
                if (unlatched && !open && Quaternion.Angle(chassis.rotation * closedRotation, body.rotation) <= .5f
                    && (body.angularVelocity - chassis.angularVelocity).sqrMagnitude <= .04f) Latch();
            }

            // a route restart or disabling the component snaps an open door back into its closed pose
            internal void Restore()
            {
                if (!unlatched || !CanOperate) return;
                body.position = chassis.transform.TransformPoint(closedPosition);
                body.rotation = chassis.rotation * closedRotation;
                // The door takes the chassis velocity at its own position, so it does not jerk
                // against a moving bus.
                body.linearVelocity = chassis.GetPointVelocity(body.position);
                body.angularVelocity = chassis.angularVelocity;
                Latch();
            }

            void Latch()
            {
                joint.targetRotation = closedTarget;
                joint.angularXMotion = ConfigurableJointMotion.Locked;
                joint.angularXDrive = closedDrive;
                joint.rotationDriveMode = closedMode;
                if (restoreConstraint && tiltConstraint) tiltConstraint.constraintActive = true;
                RefreshColliders();
                unlatched = false;
                opening = false;
            }

            /// <summary>
            /// Disabling and re-enabling the part reruns its disable and enable handling.
            /// </summary>
            void RefreshColliders() { part.enabled = false; part.enabled = true; }
        }
    }
}
