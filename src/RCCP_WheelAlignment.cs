using System;
using UnityEngine;

namespace QualeVo {

    /// <summary>
    /// Camber/toe/caster: pure rigging + grip relations, no Monobehaviour.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "", null, null)]
    public static class RCCP_WheelAlignment {

        const float Deg2Rad = Mathf.Deg2Rad;

        /// <summary>Steering angle with toe applied, signed by the wheel side.</summary>
        public static float ToeSteer(float steerRadians, float toeDeg, float side) {

            // Side flips the sign so that the same toeDeg turns left and right wheels
            // symmetrically; toe is limited to +/-10 degrees.
            return Finite(steerRadians) - Clamp(Finite(toeDeg), -10f, 10f) * Deg2Rad * side;
        }

        /// <summary>Signed camber including the dynamic gain against the rest suspension compression.</summary>
        public static float CamberAtCompression(float camberDeg, float gain, float compression, float rest) {

            // Camber changes linearly with compression relative to rest; the total is limited to
            // +/-30 degrees.
            return Clamp(Finite(camberDeg) + Clamp(Finite(gain), -100f, 100f) * (Finite(compression) - Finite(rest)), -30f, 30f);
        }

        /// <summary>
        /// Wheel axes: the up axis tilted by caster becomes the steering axis; forward and the camber-tilted right axis are rotated about it by steering.
        /// </summary>
        public static void Axes(Vector3 up, Vector3 forward, float steerRadians, float signedCamberDeg, float casterDeg, out Vector3 wheelForward, out Vector3 wheelRight) {

            Vector3 bodyRight = Vector3.Cross(up, forward).normalized;
            // Caster tilts the steering axis about body right; the sign is negated so that
            // positive caster leans it as the rotation convention requires.
            Vector3 casted = RCCP_WheelContact.RotateAbout(up, bodyRight, -Clamp(Finite(casterDeg), -15f, 15f) * Deg2Rad);
            wheelForward = RCCP_WheelContact.RotateAbout(forward, casted, Finite(steerRadians));
            // Camber tilts the right axis about forward before steering, so steering rotates the
            // already-cambered axle.
            Vector3 tilted = RCCP_WheelContact.RotateAbout(bodyRight, forward, Clamp(Finite(signedCamberDeg), -30f, 30f) * Deg2Rad);
            wheelRight = RCCP_WheelContact.RotateAbout(tilted, casted, Finite(steerRadians));
        }

        /// <summary>Signed tilt (radians) of this wheel's spin axis against the contact normal.</summary>
        public static float RoadCamber(Vector3 wheelRight, Vector3 normal) {

            return -(float)Math.Asin(Clamp(Vector3.Dot(wheelRight, normal), -1f, 1f));
        }

        /// <summary>Builds both wheel axes on a contact, realigns the contact's longitudinal and lateral directions to them, and returns the road camber in radians.</summary>
        public static float ApplyContact(in RCCP_WheelAlignmentInput input, ref RCCP_ContactResult contact, Vector3 axis, Vector3 baseForward, float steerRadians, float restCompression, out Vector3 wheelForward, out Vector3 wheelRight) {

            float camberDeg = CamberAtCompression(input.camberDeg, input.camberGain, contact.compression, restCompression);
            Axes(axis, baseForward, steerRadians, camberDeg * input.side, input.casterDeg, out wheelForward, out wheelRight);
            // When airborne, the suspension axis stands in for the ground normal.
            Vector3 sideNormal = contact.grounded ? contact.frictionNormal : axis;
            Vector3 projected = Vector3.Cross(wheelRight, sideNormal);
            // When the axle is nearly parallel to the normal, the cross product degenerates, so
            // the previous contact directions are kept.
            if (projected.sqrMagnitude > 0.01f) {
                contact.longitudinal = projected.normalized;
                contact.lateral = Vector3.Cross(sideNormal, contact.longitudinal);
            }
            return RoadCamber(wheelRight, sideNormal);
        }

        /// <summary>
        /// Camber thrust expressed as an equivalent lateral slip: stiffness * sin(camber) / (B * C * peakGrip), ramped in with speed/(speed + 1).
        /// </summary>
        public static float CamberSlip(float radians, float stiffness, float speed, in RCCP_TireParams tire) {

            float peak = tire.lateral.B * tire.lateral.C * tire.lateral.peakGrip;
            // Zero or NaN slip stiffness gives no camber slip, avoiding a division by zero.
            if (!(peak > 0f)) return 0f;
            float speedAbs = RCCP_Math.Abs(Finite(speed));
            // The speed ramp is 0 at rest and 0.5 at 1 m/s, which suppresses camber thrust at
            // standstill.
            return Clamp(Finite(stiffness), 0f, 5f) * RCCP_Math.Sin(Finite(radians)) / peak * (speedAbs / (speedAbs + 1f));
        }

        private static float Finite(float value) {

            return !float.IsNaN(value) && !float.IsInfinity(value) ? value : 0f;
        }

        private static float Clamp(float value, float min, float max) {

            return value < min ? min : (value > max ? max : value);
        }
    }
}
