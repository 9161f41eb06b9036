/*
 * Advances one wheel's angular velocity by one substep. Drive torque minus tire force times radius
 * is integrated against an inertia enlarged by the implicit tire slip stiffness, then the
 * resistance capacity is applied toward zero. If that capacity could stop the wheel within the
 * substep, omega is set exactly to zero and lock01 reports how strongly; otherwise the spin keeps
 * its sign.
 */
using UnityEngine;

namespace QualeVo {
    /// <summary>
    /// Semi-implicit wheel spin. The positive tire slip term stabilizes the denominator. Once the resistance
    /// capacity exceeds the clutch-lock capacity, the wheel latches exactly to zero angular velocity.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFromAttribute(true)]
    public static class RCCP_WheelSpin {
        const float LockEpsilon = 1e-3f;
        const float MinInertia = 1e-3f;
        const float MinRadius = 1e-3f;
        const float MinSubstep = 1e-6f;

        public static RCCP_SpinResult Step(in RCCP_SpinInput input) {
            float h = RCCP_Math.Max(input.substep, MinSubstep);
            float I = RCCP_Math.Max(input.inertia, MinInertia);
            float r = RCCP_Math.Max(input.radius, MinRadius);
            float slipGain = RCCP_Math.Max(0f, input.slipGain);
            float stiffness = RCCP_Math.Max(0f, input.implicitSlipStiffness);
            float effectiveInertia = I + h * r * r * slipGain * stiffness;
            // The negated test also catches NaN.
            if (!(effectiveInertia < float.PositiveInfinity)) {
                effectiveInertia = float.MaxValue;
            }

            float freeTorque = input.driveTorque - r * input.tireForce;
            float unconstrained = input.omega + h * freeTorque / effectiveInertia;
            if (float.IsNaN(unconstrained) || float.IsInfinity(unconstrained)) {
                unconstrained = 0f;
            }

            float capacity = RCCP_Math.Max(0f, input.resistCapacity);
            float lockCapacity = effectiveInertia * RCCP_Math.Abs(unconstrained) / h;

            var result = new RCCP_SpinResult();
            result.inertiaEffective = effectiveInertia;
            // Example: effective inertia 2.5, unconstrained 10 rad/s and substep 0.01 give
            // lockCapacity 2500; capacity 1000 yields omega 10 - 4 = 6, while capacity 3000 locks.
            // A zero unconstrained speed always locks, so Sign never receives zero.
            if (capacity >= lockCapacity) {
                result.omega = 0f;
                result.appliedResistTorque = lockCapacity;
                result.locked = true;
            } else {
                result.omega = unconstrained - RCCP_Math.Sign(unconstrained) * h * capacity / effectiveInertia;
                result.appliedResistTorque = capacity;
                result.locked = false;
            }

            float forcingTorque = RCCP_Math.Abs(freeTorque);
            if (float.IsNaN(forcingTorque) || float.IsInfinity(forcingTorque)) {
                forcingTorque = float.MaxValue;
            }
            result.lock01 = result.locked ? capacity / (capacity + forcingTorque + LockEpsilon) : 0f;
            return result;
        }
    }
}
