/*
 * Turns a stream of vehicle body samples into a small, smoothed camera offset and tilt driven by
 * acceleration. Sample stores each valid velocity, position and rotation and derives body-frame
 * acceleration from the change in velocity. Step scales that acceleration by the settings into
 * targets, eases toward them with a critically damped spring, and clamps each axis. State carries
 * between calls, so Sample should run before Step in each update.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Deterministic helper for smoothed hood travel and rotation.
    /// </summary>
    [MovedFrom(true)]
    public sealed class RCCP_HoodMotion
    {
        /// <summary>
        /// Last accepted sample, meaningful only while hasSample is true.
        /// </summary>
        Vector3 previousVelocity;
        Vector3 previousPosition;
        Quaternion previousRotation;
        /// <summary>
        /// Spring velocities kept between Step calls, and zeroed by ClampAxis when an axis reaches
        /// its limit.
        /// </summary>
        Vector3 positionVelocity;
        Vector3 rotationVelocity;
        bool hasSample;

        public Vector3 Position { get; private set; }
        public Vector3 EulerAngles { get; private set; }
        /// <summary>
        /// Acceleration in the body's own frame in m/s², with x lateral and z longitudinal. It
        /// stays zero until two valid samples in a row exist.
        /// </summary>
        public Vector3 LocalAcceleration { get; private set; }

        public void Reset()
        {
            Position = Vector3.zero;
            EulerAngles = Vector3.zero;
            positionVelocity = Vector3.zero;
            rotationVelocity = Vector3.zero;
            InvalidateSample();
        }

        /// <summary>
        /// Position and EulerAngles are kept, so later Step calls ease the view back to rest
        /// instead of snapping it.
        /// </summary>
        public void InvalidateSample()
        {
            hasSample = false;
            LocalAcceleration = Vector3.zero;
        }

        public void Sample(Vector3 worldVelocity,
            Vector3 worldPosition,
            Quaternion worldRotation,
            bool grounded,
            float deltaTime)
        {
            // Airborne or non-finite input drops the sample, so the next valid sample gives zero
            // acceleration rather than a spike.
            if (!grounded || !Finite(deltaTime) || deltaTime <= 0.0f ||
                !Finite(worldVelocity) || !Finite(worldPosition)) {
                InvalidateSample();
                return;
            }

            // Interpolation, resets, rewinds and large corrections are treated
            // as discontinuities rather than acceleration.
            if (hasSample &&
                ((worldPosition - previousPosition - previousVelocity * deltaTime).sqrMagnitude > 4.0f ||
                 Quaternion.Angle(previousRotation, worldRotation) > 60.0f)) {
                // At 20 m/s with dt 0.02, 0.4 m of travel is predicted; a 3 m jump misses by 2.6
                // m, beyond the 2 m limit. Reset also clears hasSample, so this frame yields zero
                // acceleration.
                Reset();
            }

            // Velocity change over deltaTime gives m/s², and the inverse rotation moves it into
            // the body frame.
            LocalAcceleration = hasSample
                ? Quaternion.Inverse(worldRotation) * ((worldVelocity - previousVelocity) / deltaTime)
                : Vector3.zero;

            previousVelocity = worldVelocity;
            previousPosition = worldPosition;
            previousRotation = worldRotation;
            hasSample = true;
        }

        public void Step(RCCP_HoodMotionSettings settings, float deltaTime)
        {
            // Disabled settings snap the view to rest on every call.
            if (settings == null || !settings.enabled) {
                Reset();
                return;
            }

            if (!Finite(deltaTime) || deltaTime <= 0.0f)
                return;

            // Converts acceleration to g, capped at 1 g. A z of 4.905 gives 0.5, so the defaults
            // target 0.015 m of backward travel, and the same braking targets 0.02 m forward.
            float longitudinal = Mathf.Clamp(LocalAcceleration.z / 9.81f, -1.0f, 1.0f);
            float lateral = Mathf.Clamp(LocalAcceleration.x / 9.81f, -1.0f, 1.0f);

            // Negative or non-finite settings become zero, which pins that axis at rest.
            float acceleration = Limit(settings.accelerationTravel);
            float braking = Limit(settings.brakingTravel);
            float cornering = Limit(settings.corneringTravel);
            float accelerationPitch = Limit(settings.accelerationPitch);
            float brakingPitch = Limit(settings.brakingPitch);
            float corneringRoll = Limit(settings.corneringRoll);

            // Forward acceleration moves the view backward; rearward
            // acceleration moves it forward along the same local axis.
            Vector3 targetPosition = new Vector3(
                -lateral * cornering,
                0.0f,
                -longitudinal * (longitudinal >= 0.0f ? acceleration : braking));
            Vector3 targetRotation = new Vector3(
                -longitudinal * (longitudinal >= 0.0f ? accelerationPitch : brakingPitch),
                0.0f,
                lateral * corneringRoll);

            // A non-finite response time falls back to 0.12 s, and anything below 0.02 s is raised
            // to 0.02 s.
            float responseTime = Finite(settings.responseTime)
                ? Mathf.Max(0.02f, settings.responseTime)
                : 0.12f;
            Position = Damp(Position, targetPosition, ref positionVelocity, responseTime, deltaTime);
            EulerAngles = Damp(EulerAngles, targetRotation, ref rotationVelocity, responseTime, deltaTime);

            Vector3 position = Position;
            Vector3 euler = EulerAngles;
            // Damping can overshoot, so each axis is clamped to the 1 g limits, and its spring
            // velocity is zeroed to stop it pushing further out.
            ClampAxis(ref position.x, ref positionVelocity.x, -cornering, cornering);
            ClampAxis(ref position.z, ref positionVelocity.z, -acceleration, braking);
            ClampAxis(ref euler.x, ref rotationVelocity.x, -accelerationPitch, brakingPitch);
            ClampAxis(ref euler.z, ref rotationVelocity.z, -corneringRoll, corneringRoll);
            Position = position;
            EulerAngles = euler;
        }

        static Vector3 Damp(Vector3 value, Vector3 target, ref Vector3 velocity,
            float responseTime, float dt)
        {
            // With 0.12 s the frequency is about 16.7 per second, and one 0.02 s step decays the
            // offset by a factor of about 0.72.
            float angularFrequency = 2.0f / responseTime;
            float decay = Mathf.Exp(-angularFrequency * dt);
            Vector3 change = value - target;
            Vector3 temporary = (velocity + angularFrequency * change) * dt;
            velocity = (velocity - angularFrequency * temporary) * decay;
            return target + (change + temporary) * decay;
        }

        static void ClampAxis(ref float value, ref float velocity, float minimum, float maximum)
        {
            float clamped = Mathf.Clamp(value, minimum, maximum);
            if (clamped != value)
                velocity = 0.0f;

            value = clamped;
        }

        static float Limit(float value)
        {
            return Finite(value) ? Mathf.Max(0.0f, value) : 0.0f;
        }

        static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        static bool Finite(Vector3 value)
        {
            return Finite(value.x) && Finite(value.y) && Finite(value.z);
        }
    }
}
