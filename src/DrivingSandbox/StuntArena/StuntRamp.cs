/*
 * Describes one stunt ramp: a takeoff zone on a solid collider, a solid box collider as the
 * landing pad, and an optional rectangular bonus target. StuntArenaChallenge calls MatchesTakeoff
 * for grounded wheel hits and MatchesLanding for each contact that ends a flight. It then calls
 * TryGetLandingPrecision, TryGetAlignmentPrecision and GetTargetBonus to grade the landing, and
 * reads SetupProblem when validating its list. Every test uses directions of this transform, the
 * pad transform or the target transform, and selected-object gizmos draw the same zones.
 */
using UnityEngine;

namespace QualeVo.DrivingSandbox.StuntArena
{
    /// <summary>
    /// A solid takeoff surface paired with the solid collider that forms the marked landing pad.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("ValvoLor Games/Driving Sandbox/Stunt Arena/Stunt Ramp")]
    public sealed class StuntRamp : MonoBehaviour
    {
        /// <summary>
        /// Must be a non-trigger collider separate from the pad; SetupProblem reports otherwise.
        /// </summary>
        [Header("Takeoff")]
        [SerializeField]
        [Tooltip("The solid surface collider at the lip of the ramp.")]
        private Collider takeoffSurface;

        /// <summary>
        /// Measured along this transform's forward axis from its origin; the zone spans from this
        /// far behind the origin to 0.25 m past it.
        /// </summary>
        [SerializeField]
        [Min(0.1f)]
        [Tooltip("The distance in meters behind the lip where wheel contact can start a jump.")]
        private float takeoffDepth = 2.5f;

        /// <summary>
        /// The pad transform's up and forward give the landing directions, and the box center and
        /// size give its horizontal bounds.
        /// </summary>
        [Header("Landing")]
        [SerializeField]
        [Tooltip("The solid box collider that forms the marked landing pad.")]
        private BoxCollider landingPad;

        /// <summary>
        /// Also scales heading precision, so an error of half this value gives 0.5.
        /// </summary>
        [SerializeField]
        [Range(1f, 90f)]
        [Tooltip("The maximum landing heading error in degrees.")]
        private float maxHeadingError = 35f;

        /// <summary>
        /// A tilt equal to this gives uprightness 0, and anything larger rejects the landing.
        /// </summary>
        [SerializeField]
        [Range(1f, 90f)]
        [Tooltip("The maximum angle in degrees between the vehicle up axis and the pad up axis.")]
        private float maxTilt = 55f;

        /// <summary>
        /// The target is a flat rectangle in this marker's local x-z plane; height above it is
        /// ignored.
        /// </summary>
        [Header("Optional Landing Target")]
        [SerializeField]
        [Tooltip("The center and rotation of the bonus target. Place the marker inside the landing pad.")]
        private Transform bonusTarget;

        /// <summary>
        /// x spans the marker's local x and y its local z, and both scale with the marker because
        /// the test runs in its local space.
        /// </summary>
        [SerializeField]
        [Tooltip("The width and length of the target in meters when the marker has unit scale.")]
        private Vector2 bonusTargetSize = new Vector2(4f, 6f);

        /// <summary>
        /// Clamped to 0–1000 again in TargetBonusPoints, since Range only limits Inspector input.
        /// </summary>
        [SerializeField]
        [Range(0f, 1000f)]
        [Tooltip("The points awarded for a valid landing inside the target.")]
        private int bonusPoints;

        /// <summary>The exact solid pad used for landing validation.</summary>
        public BoxCollider LandingPad { get { return landingPad; } }

        /// <summary>Configured target bonus, or zero when the marker or size is incomplete.</summary>
        public int TargetBonusPoints
        {
            get
            {
                // A missing marker or a non-positive size turns the target off everywhere: no
                // bonus, no HUD target line and no gizmo.
                return bonusTarget && bonusTargetSize.x > 0f && bonusTargetSize.y > 0f ? Mathf.Clamp(bonusPoints, 0, 1000) : 0;
            }
        }

        /// <summary>Returns the ramp's bonus when a world landing position is inside the target.</summary>
        public int GetTargetBonus(Vector3 position)
        {
            int points = TargetBonusPoints;
            if (points == 0)
            {
                return 0;
            }

            // Example with size (4, 6) at unit scale: a landing at local (1.5, 0.8, -2.9) lies
            // within 2 and 3 of the centre and earns the bonus.
            Vector3 local = bonusTarget.InverseTransformPoint(position);
            return Mathf.Abs(local.x) <= bonusTargetSize.x * 0.5f && Mathf.Abs(local.z) <= bonusTargetSize.y * 0.5f
                ? points : 0;
        }

        /// <summary>
        /// Draws the takeoff zone in green (origin line, depth line, back edge and forward arrow),
        /// the pad box in blue with its forward arrow, and the target in yellow, then restores the
        /// Gizmos matrix and colour.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            Matrix4x4 oldMatrix = Gizmos.matrix;
            Color oldColor = Gizmos.color;
            Vector3 origin = transform.position;
            Vector3 forward = transform.forward;
            Vector3 right = transform.right * 2f;

            Gizmos.color = new Color(0.3f, 0.9f, 0.4f);
            Gizmos.DrawLine(origin - right, origin + right);
            Gizmos.DrawLine(origin - forward * takeoffDepth, origin + forward * 0.25f);
            Gizmos.DrawLine(origin - forward * takeoffDepth - right * 0.5f, origin - forward * takeoffDepth + right * 0.5f);
            DrawArrow(origin + forward * 0.25f, forward * 3f);

            if (landingPad)
            {
                Gizmos.color = new Color(0.25f, 0.65f, 1f);
                // Drawing in the pad's local space makes centre, size, rotation and scale match
                // the collider.
                Gizmos.matrix = landingPad.transform.localToWorldMatrix;
                Gizmos.DrawWireCube(landingPad.center, landingPad.size);
                Gizmos.matrix = oldMatrix;

                Transform padTransform = landingPad.transform;
                DrawArrow(padTransform.TransformPoint(landingPad.center), padTransform.forward * 3f);
            }

            if (TargetBonusPoints > 0)
            {
                Gizmos.matrix = bonusTarget.localToWorldMatrix;
                Gizmos.color = new Color(1f, 0.85f, 0.24f);
                Gizmos.DrawWireCube(Vector3.zero, new Vector3(bonusTargetSize.x, 0.02f, bonusTargetSize.y));
            }

            Gizmos.matrix = oldMatrix;
            Gizmos.color = oldColor;
        }

        /// <summary>
        /// The arrowhead lines reach 0.8 m back from the tip and 0.5 m to each side, across the
        /// horizontal perpendicular of the direction.
        /// </summary>
        private static void DrawArrow(Vector3 from, Vector3 direction)
        {
            Vector3 to = from + direction;
            Vector3 side = -direction.normalized * 0.8f;
            Vector3 across = Vector3.Cross(Vector3.up, direction).normalized * 0.5f;
            Gizmos.DrawLine(from, to);
            Gizmos.DrawLine(to, to + side + across);
            Gizmos.DrawLine(to, to + side - across);
        }

        /// <summary>
        /// Returns a message for the first missing or wrong collider setting, or null when the ramp
        /// is usable.
        /// </summary>
        internal string SetupProblem
        {
            get
            {
                if (!takeoffSurface)
                {
                    return "Takeoff Surface is not assigned. Assign the solid collider at the ramp lip.";
                }

                if (!landingPad)
                {
                    return "Landing Pad is not assigned. Assign the solid Box Collider of the landing pad.";
                }

                // Takeoff and landing are told apart by which collider a wheel hits, so one
                // collider cannot serve both.
                if (takeoffSurface == landingPad)
                {
                    return "Takeoff Surface and Landing Pad use the same collider. Assign a separate Box Collider to Landing Pad.";
                }

                if (takeoffSurface.isTrigger)
                {
                    return "Takeoff Surface is a trigger. Clear Is Trigger on that collider.";
                }

                if (landingPad.isTrigger)
                {
                    return "Landing Pad is a trigger. Clear Is Trigger on the landing pad Box Collider.";
                }

                return null;
            }
        }

        /// <summary>
        /// A hit counts only on the takeoff collider, from takeoffDepth behind the origin to 0.25 m
        /// past it, on a face within 60° of this up axis. The car must also move forward along the
        /// ramp faster than 1 m/s and face within 60° of it. Example with depth 2.5: a hit 1.8 m
        /// behind the origin at 12 m/s straight ahead passes.
        /// </summary>
        internal bool MatchesTakeoff(WheelHit hit, Vector3 velocity, Vector3 heading)
        {
            if (!isActiveAndEnabled || hit.collider != takeoffSurface)
            {
                return false;
            }

            float depth = Vector3.Dot(hit.point - transform.position, transform.forward);
            return depth >= -takeoffDepth && depth <= 0.25f && Vector3.Dot(hit.normal, transform.up) > 0.5f
                && Vector3.Dot(velocity, transform.forward) > 1f && Vector3.Dot(heading, transform.forward) > 0.5f;
        }

        /// <summary>
        /// Only the pad collider's faces within 60° of its up axis count, so contact with its sides
        /// rejects the landing.
        /// </summary>
        internal bool MatchesLanding(WheelHit hit)
        {
            return landingPad && hit.collider == landingPad && Vector3.Dot(hit.normal, landingPad.transform.up) > 0.5f;
        }

        internal bool TryGetLandingPrecision(Vector3 position, out float precision)
        {
            // Offsets are taken in the pad's local space from the box centre, divided by the half
            // size, and the larger ratio is used. With size (10, 1, 20), an offset of (2.5, 0, 5)
            // gives 0.5 and 0.5, so precision 0.5. A ratio above 1 returns false with precision 0;
            // height is ignored.
            Vector3 local = landingPad.transform.InverseTransformPoint(position) - landingPad.center;
            Vector3 half = landingPad.size * 0.5f;
            float horizontal = Mathf.Max(Mathf.Abs(local.x) / half.x, Mathf.Abs(local.z) / half.z);
            precision = 1f - Mathf.Clamp01(horizontal);
            return horizontal <= 1f;
        }

        /// <summary>
        /// Heading error uses the car's forward flattened onto the pad plane, and tilt compares the
        /// up axes. With limits 35° and 55°, an error of 7° and a tilt of 11° give 0.8 each, so
        /// precision 0.8. A forward axis almost along the pad's up leaves no heading and fails.
        /// </summary>
        internal bool TryGetAlignmentPrecision(Quaternion rotation, out float precision)
        {
            Transform pad = landingPad.transform;
            Vector3 heading = Vector3.ProjectOnPlane(rotation * Vector3.forward, pad.up);
            float headingError = Vector3.Angle(heading, pad.forward);
            float tilt = Vector3.Angle(rotation * Vector3.up, pad.up);
            float headingPrecision = 1f - Mathf.Clamp01(headingError / maxHeadingError);
            float uprightness = 1f - Mathf.Clamp01(tilt / maxTilt);
            precision = (headingPrecision + uprightness) * 0.5f;
            return heading.sqrMagnitude > 0.001f && headingError <= maxHeadingError && tilt <= maxTilt;
        }
    }
}
