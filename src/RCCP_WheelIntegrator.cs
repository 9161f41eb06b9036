/*
 * Advances a vehicle's wheels and body over one physics step, split into substeps, and returns the
 * linear and angular impulse that the tire and suspension forces deliver. ResolveSubsteps picks
 * the substep count from an estimated tire–wheel natural frequency, and StabilityMargin reports
 * the resulting per-substep product. Step runs in three passes. The first sets up each wheel once:
 * airborne wheels are settled with the full step, and grounded wheels get cached relaxation and
 * grip values. The second loops the substeps, solving each grounded wheel against local copies of
 * the body velocities, which it then integrates. The third writes the slip outputs.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using static QualeVo.RCCP_Math;

namespace QualeVo
{
    [MovedFrom(true, "", null, null)]
    public static class RCCP_WheelIntegrator
    {
        /// <summary>
        /// This caps the wheel count in Step and also sets the size of the stack cache.
        /// </summary>
        public const int MaxWheels = 8;
        public const int MinSubsteps = 2;
        public const int MaxSubsteps = 16;
        /// <summary>
        /// This is the largest per-substep product of time and design frequency that
        /// ResolveSubsteps aims for.
        /// </summary>
        public const float SubstepTarget = 0.85f;
        /// <summary>
        /// The static load is doubled when estimating frequency, so the substep count allows for
        /// load transfer.
        /// </summary>
        public const float DesignLoadFactor = 2f;
        private const float MinRadius = 0.001f, MinInertia = 0.001f, MinMass = 0.001f;

        /// <summary>
        /// The count is ceil(dt·ω/0.85), clamped to 2..16. A NaN frequency fails the n &lt;
        /// MaxSubsteps test and yields 16. Example: ω ≈ 268.3 and dt = 0.02 give 6.31, so the count
        /// is 7.
        /// </summary>
        public static int ResolveSubsteps(float deltaTime, float muMax, float staticLoad, float slipStiffness,
                                          float radius, float inertia, float sigmaLongitudinal)
        {
            float w = DesignFrequency(muMax, staticLoad, slipStiffness, radius, inertia, sigmaLongitudinal),
                  n = Ceiling(Max(0f, deltaTime) * w / SubstepTarget);
            return !(n < MaxSubsteps) ? MaxSubsteps : (n < MinSubsteps ? MinSubsteps : (int)n);
        }

        public static float StabilityMargin(float deltaTime, int substeps, float muMax, float staticLoad,
                                            float slipStiffness, float radius, float inertia,
                                            float sigmaLongitudinal)
        {
            // Substeps are floored at 1, so zero or negative counts do not divide by zero.
            // Example: 0.02 / 7 · 268.3 ≈ 0.767, which is under the 0.85 target.
            return Max(0f, deltaTime) / Max(1f, substeps)
                 * DesignFrequency(muMax, staticLoad, slipStiffness, radius, inertia, sigmaLongitudinal);
        }

        private static float DesignFrequency(float muMax, float staticLoad, float slipStiffness,
                                             float radius, float inertia, float sigmaLongitudinal)
        {
            float stiffness = Max(0f, muMax) * DesignLoadFactor * Max(0f, staticLoad)
                            * Max(0f, slipStiffness) * radius * radius,
                  inertiaEnd = Max(inertia, MinInertia) * Max(sigmaLongitudinal, 0.02f);
            return Sqrt(stiffness / inertiaEnd);
        }

        public static void Step(in RCCP_BodyState body, ReadOnlySpan<RCCP_WheelStepInput> inputs,
                                ReadOnlySpan<RCCP_TireParams> tires, Span<RCCP_WheelState> states,
                                Span<RCCP_WheelStepOutput> outputs, int count, float deltaTime, int substeps,
                                out Vector3 linearImpulse, out Vector3 angularImpulse)
        {
            linearImpulse = Vector3.zero;
            angularImpulse = Vector3.zero;
            // Count is clamped to 0..8, and each span must hold at least that many entries.
            int n = count < 0 ? 0 : (count > MaxWheels ? MaxWheels : count);
            float dt = Max(deltaTime, 1e-6f);
            int subs = substeps < 1 ? 1 : (substeps > MaxSubsteps ? MaxSubsteps : substeps);
            // The body is never written. Velocities v and w are local copies advanced per substep,
            // and all linear forces divide by a mass floored at 0.001.
            float sub = dt / subs, massEff = Max(body.mass, MinMass);
            Vector3 v = body.velocity, w = body.angularVelocity, fTot = Vector3.zero, torqueTot = Vector3.zero;

            Span<WheelCache> cache = stackalloc WheelCache[MaxWheels];
            for (int i = 0; i < n; i++)
            {
                RCCP_WheelStepInput si = inputs[i];
                RCCP_TireParams tire = tires[i];
                // Outputs are reset on every call. The inertia ratio starts at 1 because it only
                // records peaks.
                outputs[i] = default;
                outputs[i].maxInertiaRatio = 1f;
                float radius = Max(si.radius, MinRadius), inertia = Max(si.inertia, MinInertia);

                // A wheel counts as airborne when it is not grounded or its normal load is not
                // positive, which includes NaN. It gets no tire force: stored slip bleeds and the
                // wheel spins once over the whole step, with brake torque as its only resistance.
                if (!si.grounded || !(si.normalLoad > 0f))
                {
                    cache[i].active = false;
                    states[i].tireGrounded = false;
                    states[i].slipRatio = RCCP_TireRelaxation.Bleed(states[i].slipRatio, dt);
                    states[i].slipLateral = RCCP_TireRelaxation.Bleed(states[i].slipLateral, dt);
                    RCCP_SpinResult spin = RCCP_WheelSpin.Step(new RCCP_SpinInput
                    {
                        omega = states[i].omega, inertia = inertia, radius = radius,
                        driveTorque = si.driveTorque, resistCapacity = Max(0f, si.brakeTorque), substep = dt
                    });
                    states[i].omega = spin.omega;
                    states[i].lock01 = spin.lock01;
                    outputs[i].locked = spin.locked;
                    outputs[i].slipRatio = states[i].slipRatio;
                    outputs[i].slipLateral = states[i].slipLateral;
                    // Suspension force still acts, pushed along the axis and never pulling. Its
                    // impulse is counted once here with the full dt.
                    Vector3 p = si.axis * Max(0f, si.suspensionForce);
                    fTot += p;
                    torqueTot += Vector3.Cross(si.forcePoint - body.centerOfMass, p);
                    outputs[i].impulse = p * dt;
                    linearImpulse += p * dt;
                    angularImpulse += Vector3.Cross(si.forcePoint - body.centerOfMass, p) * dt;
                    continue;
                }

                // On touchdown the stored slip is zeroed, so slip left from the airborne bleed
                // does not carry into the first contact.
                if (!states[i].tireGrounded)
                {
                    states[i].slipRatio = 0f;
                    states[i].slipLateral = 0f;
                    states[i].tireGrounded = true;
                }
                Vector3 vec = v + Vector3.Cross(w, si.contactPoint - body.centerOfMass);
                // rEff is the reduced mass 1/(1/m + r²/I), coupling the corner mass with wheel
                // inertia. Example: m = 400, r = 0.3, I = 1 gives 1/(0.0025 + 0.09) ≈ 10.81.
                float vLong = Abs(Vector3.Dot(vec, si.longitudinal)), cornerMass = Max(si.cornerMass, MinMass),
                      rEff = 1f / (1f / cornerMass + radius * radius / inertia);
                ref WheelCache contact = ref cache[i];
                contact.active = true;
                // Relaxation coefficients use the start-of-step forward speed and stay fixed
                // across every substep.
                RCCP_TireRelaxation.Coefficients(vLong, sub, tire.sigmaLongitudinal, out contact.decayX, out contact.phiX);
                RCCP_TireRelaxation.Coefficients(vLong, sub, tire.sigmaLateral, out contact.decayY, out contact.phiY);
                contact.gain = RCCP_TireRelaxation.Gain(sub, tire.sigmaLongitudinal, contact.phiX);
                float load = RCCP_Tire.LoadFactor(si.normalLoad, si.referenceLoad, tire.loadSensitivity);
                contact.muX = tire.longitudinal.peakGrip * load * Max(0f, si.muScaleLongitudinal);
                contact.muY = tire.lateral.peakGrip * load * Max(0f, si.muScaleLateral);
                // Contact stiffness is grip force times B·C divided by relaxation length.
                contact.patchStiffness = contact.muX * si.normalLoad * tire.longitudinal.B * tire.longitudinal.C / tire.sigmaLongitudinal;
                float lateralStiffness = contact.muY * si.normalLoad * tire.lateral.B * tire.lateral.C / tire.sigmaLateral;
                contact.cornerMass = cornerMass;
                contact.reducedMass = rEff;
                float treadRatio = RCCP_TireRelaxation.TreadDampingRatio(tire.treadDampingRatio * 2f, vLong, tire.sigmaLateral, lateralStiffness, cornerMass);
                // Lateral damping takes the critical-damping form 2ζ√(k·m), built on the corner
                // mass.
                contact.lateralDamping = 2f * treadRatio * Sqrt(Max(0f, lateralStiffness) * cornerMass);
            }

            for (int s = 0; s < subs; s++)
            {
                Vector3 nacc = Vector3.zero, mTorque = Vector3.zero;
                for (int i = 0; i < n; i++)
                {
                    if (!cache[i].active)
                    {
                        continue;
                    }
                    ref WheelCache contact = ref cache[i];
                    ref RCCP_WheelState state = ref states[i];
                    RCCP_WheelStepInput si = inputs[i];
                    RCCP_TireParams tire = tires[i];
                    float radius = Max(si.radius, MinRadius), inertia = Max(si.inertia, MinInertia);
                    // Contact velocity is recomputed every substep from v and w, which the
                    // previous substep updated.
                    Vector3 vec = v + Vector3.Cross(w, si.contactPoint - body.centerOfMass);
                    float vLong = Vector3.Dot(vec, si.longitudinal), vLat = Vector3.Dot(vec, si.lateral);
                    float slipRatio = state.slipRatio, slipLateral = state.slipLateral;
                    // Stored slips are limited against the current speeds before relaxing. The
                    // longitudinal slip uses the gap between rim speed and ground speed.
                    slipLateral = RCCP_TireRelaxation.LimitStoredSlip(slipLateral, Abs(vLong), Abs(vLat), tire.lateral.B, tire.lateral.C);
                    slipRatio = RCCP_TireRelaxation.LimitStoredSlip(slipRatio, Abs(vLong), Abs(state.omega * radius - vLong), tire.longitudinal.B, tire.longitudinal.C);

                    float lock01 = Clamp01(state.lock01);
                    // The mass moves linearly from the reduced mass when free to the full corner
                    // mass when lock01 is 1.
                    float massPhase = contact.reducedMass + (contact.cornerMass - contact.reducedMass) * lock01;
                    // This first slip estimate uses the old ω. It only feeds the force, slope and
                    // request handed to the spin solver.
                    float longSlip = RCCP_TireRelaxation.Step(slipRatio, contact.decayX, contact.phiX, sub,
                                                              tire.sigmaLongitudinal, state.omega * radius - vLong);
                    float latSlip = RCCP_TireRelaxation.Step(slipLateral, contact.decayY, contact.phiY, sub,
                                                             tire.sigmaLateral, -vLat);
                    float effectiveLateral = latSlip;
                    if (si.camberStiffness != 0f && si.camberRadians != 0f)
                    {
                        effectiveLateral += RCCP_WheelAlignment.CamberSlip(si.camberRadians, si.camberStiffness, vLong, tire);
                    }

                    RCCP_TireForce force = RCCP_Tire.Evaluate(tire, longSlip, effectiveLateral, si.normalLoad,
                                                              si.referenceLoad, si.muScaleLongitudinal, si.muScaleLateral);
                    float longSlopeNow = force.longitudinalSlope;
                    // The current slope is taken as a fraction of the cached contact stiffness
                    // times σ, clamped to 0..1. Damping follows whichever is larger, this fraction
                    // or the speed-based ratio.
                    float slopeRatio = Clamp01(longSlopeNow / Max(contact.patchStiffness * tire.sigmaLongitudinal, 0.001f));
                    float treadRatioNow = RCCP_TireRelaxation.TreadDampingRatio(2f, Abs(vLong), tire.sigmaLongitudinal, contact.patchStiffness, contact.cornerMass);
                    float treadRatio = 2f * tire.treadDampingRatio * Max(slopeRatio, treadRatioNow);
                    // Dividing by the substep makes damping times a slip change come out as a
                    // force.
                    float dampingLong = treadRatio * Sqrt(Max(0f, contact.patchStiffness) * massPhase)
                                      * tire.sigmaLongitudinal / sub;
                    float muX = contact.muX * si.normalLoad, muY = contact.muY * si.normalLoad;
                    float relaxLateral = contact.lateralDamping * tire.sigmaLateral * (latSlip - slipLateral) / sub;
                    float requestLong = force.longitudinal + dampingLong * (longSlip - slipRatio),
                          requestLat = force.lateral + relaxLateral;
                    // The request is held inside the friction ellipse with half-axes muX·Fz and
                    // muY·Fz before the spin solver sees it.
                    ClampIntoCone(ref requestLong, ref requestLat, muX, muY);

                    float rollResist = RCCP_Tire.RollingResistanceCoefficient(tire, vLong);
                    // Near standstill, with |v| < 0.05 and rim speed < 0.25, rolling resistance is
                    // raised to the breakaway value so a resting wheel does not creep.
                    if (Abs(vLong) < 0.05f && Abs(state.omega * radius) < 0.25f)
                    {
                        rollResist = Max(rollResist, tire.breakawayResistance);
                    }
                    RCCP_SpinResult spin = RCCP_WheelSpin.Step(new RCCP_SpinInput
                    {
                        omega = state.omega, inertia = inertia, radius = radius,
                        driveTorque = si.driveTorque,
                        resistCapacity = Max(0f, si.brakeTorque) + rollResist * si.normalLoad * radius,
                        tireForce = requestLong,
                        implicitSlipStiffness = Max(0f, force.longitudinalSlope) + lock01 * dampingLong,
                        slipGain = contact.gain, substep = sub
                    });
                    // Slip is re-derived from the solved ω and forces are re-evaluated, so the
                    // applied force matches the new wheel speed.
                    float longSlipFinal = RCCP_TireRelaxation.Step(slipRatio, contact.decayX, contact.phiX, sub,
                                                                   tire.sigmaLongitudinal, spin.omega * radius - vLong);
                    RCCP_TireForce finalForce = RCCP_Tire.EvaluateForces(tire, longSlipFinal, effectiveLateral,
                                                                         si.normalLoad, si.referenceLoad,
                                                                         si.muScaleLongitudinal, si.muScaleLateral);
                    float finalLong = finalForce.longitudinal + dampingLong * (longSlipFinal - slipRatio),
                          finalLat = finalForce.lateral + relaxLateral;
                    ClampIntoCone(ref finalLong, ref finalLat, muX, muY);

                    state.omega = spin.omega;
                    state.slipRatio = longSlipFinal;
                    // The stored lateral slip leaves out camber, which is added fresh each substep
                    // from the current inputs.
                    state.slipLateral = latSlip;
                    state.lock01 = spin.lock01;
                    Vector3 wheelForce = si.longitudinal * finalLong + si.lateral * finalLat + si.axis * Max(0f, si.suspensionForce);
                    nacc += wheelForce;
                    mTorque += Vector3.Cross(si.forcePoint - body.centerOfMass, wheelForce);

                    ref RCCP_WheelStepOutput output = ref outputs[i];
                    output.impulse += wheelForce * sub;
                    // Dividing by subs turns the per-wheel forces into averages over the step,
                    // while the impulse sums force times substep.
                    output.longitudinalForce += finalLong / subs;
                    output.lateralForce += finalLat / subs;
                    output.effectiveSlipLateral = effectiveLateral;
                    output.maxInertiaRatio = Max(output.maxInertiaRatio, spin.inertiaEffective / inertia);
                    output.locked = spin.locked;
                    // coneRatio records the peak ellipse usage. It is skipped when either cap is
                    // zero, to avoid dividing by zero.
                    if (muX > 0f && muY > 0f)
                    {
                        output.coneRatio = Max(output.coneRatio,
                            Sqrt(finalLong / muX * (finalLong / muX) + finalLat / muY * (finalLat / muY)));
                    }
                }

                // fTot and torqueTot hold the airborne wheels' forces. They are added at every
                // substep, but their impulse was counted once, before the loop.
                v += ((nacc + fTot) / massEff + body.gravity) * sub;
                // Torque is mapped through the inverse inertia tensor. Both velocities are then
                // length-limited so a large substep cannot overshoot the body limits.
                w += InverseInertia(body, mTorque + torqueTot) * sub;
                v = ClampLength(v, body.maxLinearVelocity);
                w = ClampLength(w, body.maxAngularVelocity);
                // Only tire-driven forces count toward the returned impulses here. Gravity changes
                // v but is never in the impulse.
                linearImpulse += nacc * sub;
                angularImpulse += mTorque * sub;
            }

            // Airborne wheels keep the slips written in the setup pass, and their normalized slip
            // stays 0.
            for (int i = 0; i < n; i++)
            {
                if (!cache[i].active)
                {
                    continue;
                }
                RCCP_TireParams tire = tires[i];
                outputs[i].slipRatio = states[i].slipRatio;
                outputs[i].slipLateral = states[i].slipLateral;
                float normalizedLong = states[i].slipRatio / tire.longitudinal.peakSlip;
                float normalizedLat = outputs[i].effectiveSlipLateral / tire.lateral.peakSlip;
                // Normalized slip is the length of the two slips scaled by their peaks. Example:
                // 0.05/0.1 and 0.12/0.16 give √(0.25 + 0.5625) ≈ 0.90.
                outputs[i].normalizedSlip = Sqrt(normalizedLong * normalizedLong + normalizedLat * normalizedLat);
            }
        }

        /// <summary>
        /// An axis with a cap that is not positive is zeroed and adds nothing to the ratio.
        /// Otherwise, if the ellipse norm exceeds 1, both components are divided by it, keeping
        /// direction. Example: fx = 3000, cap 2000, fy = 0 gives norm 1.5 and fx = 2000.
        /// </summary>
        private static void ClampIntoCone(ref float fx, ref float fy, float capX, float capY)
        {
            float ex = capX > 0f ? fx / capX : 0f, ey = capY > 0f ? fy / capY : 0f;
            if (!(capX > 0f))
            {
                fx = 0f;
            }
            if (!(capY > 0f))
            {
                fy = 0f;
            }
            float len = Sqrt(ex * ex + ey * ey);
            if (len > 1f)
            {
                fx /= len;
                fy /= len;
            }
        }

        private static Vector3 InverseInertia(in RCCP_BodyState body, Vector3 torque)
        {
            // The conjugate rotates the torque into the principal frame, where each diagonal term,
            // floored at 0.0001, divides its axis before the result is rotated back.
            Quaternion q = body.inertiaRotation,
                       inv = new Quaternion(-q.x, -q.y, -q.z, q.w);
            Vector3 local = inv * torque;
            local.x /= Max(body.inertiaTensor.x, 0.0001f);
            local.y /= Max(body.inertiaTensor.y, 0.0001f);
            local.z /= Max(body.inertiaTensor.z, 0.0001f);
            return q * local;
        }

        private static Vector3 ClampLength(Vector3 v, float max)
        {
            float l = Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
            // A vector is scaled down to max only when longer. A zero vector is returned as is.
            return l > max && l > 0f ? v * (max / l) : v;
        }

        private static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        /// <summary>
        /// These per-wheel values are computed once in the setup pass and reused unchanged by every
        /// substep. active is false for airborne wheels.
        /// </summary>
        private struct WheelCache
        {
            public bool active;
            public float decayX, phiX, decayY, phiY, gain, patchStiffness;
            public float cornerMass, reducedMass, lateralDamping, muX, muY;
        }
    }
}
