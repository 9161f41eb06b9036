using UnityEngine;

namespace QualeVo {

    /// <summary>
    /// Suspension force of one wheel: progressive spring around the rest position, the sprung weight as preload,
    /// bump/rebound damper and the two end stops. Pure math (no Monobehaviour), safe to call from the solver's jobs.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, "", null, null)]
    public static class RCCP_Suspension {

        const float MinTravel = 0.001f;
        const float MinMass = 0.001f;
        const float MinStep = 1e-4f;

        /// <summary>A stop at full depth carries this many times the corner's weight.</summary>
        public const float StopLoadFactor = 3f;

        /// <summary>Ceiling of a stop force in corner weights, so a fast hit cannot kick the body away in one step.</summary>
        public const float StopCapFactor = 8f;

        /// <summary>Share of the step's stiffness and damping budgets that each stop, and the damper, may use.</summary>
        public const float BudgetShare = 0.5f;

        /// <summary>Share of the newly measured road rate taken into the stored one each step.</summary>
        public const float RoadRateBlend = 0.5f;

        /// <summary>
        /// Derived zones and rates for a step of h seconds under gravity g. A rate k stays stable while k h² / m is at most
        /// 1 (the stiffness budget), a damping c while c h / m is at most 1; m is the sprung mass, or the body's angular
        /// mass when that is lighter. Authored rates over budget are only flagged; stop rates and the damper are clamped.
        /// </summary>
        public static RCCP_SuspensionDerived Derive(RCCP_SuspensionSettings s, float h, float g) {

            var d = new RCCP_SuspensionDerived();
            float travel = RCCP_Math.Max(s.travel, MinTravel);
            float rest = Clamp01(s.targetPosition) * travel;
            // Each stop may take at most half the travel on its side of rest; with 0.2 m travel and target 0.4 the bump
            // zone is held to 0.06 m and the droop zone to 0.04 m.
            float bumpRequest = RCCP_Math.Max(0f, s.bumpStopZone), droopRequest = RCCP_Math.Max(0f, s.droopStopZone);
            d.bumpZone = RCCP_Math.Min(bumpRequest, 0.5f * (travel - rest));
            d.droopZone = RCCP_Math.Min(droopRequest, 0.5f * rest);
            d.bumpZoneClamped = bumpRequest > d.bumpZone;
            d.droopZoneClamped = droopRequest > d.droopZone;

            float mass = RCCP_Math.Max(s.sprungMass, MinMass);
            if (s.angularMass > 0f) mass = RCCP_Math.Min(mass, s.angularMass);
            float step = RCCP_Math.Max(h, MinStep);
            float weight = mass * RCCP_Math.Max(0f, g);
            d.stabilityBudget = mass / (step * step);
            float dampingBudget = BudgetShare * mass / step;
            // The stiffest authored rate is the spring at full bump plus the roll share of the anti-roll bar. The negated
            // test also flags NaN rates.
            float authored = RCCP_Math.Max(0f, s.spring) * (1f + RCCP_Math.Max(0f, s.springProgression)) + RCCP_Math.Max(0f, s.rollStiffnessExtra);
            d.authoredRatesUnstable = !(authored <= d.stabilityBudget);

            float stopBudget = BudgetShare * d.stabilityBudget;
            bool clamped = false;
            d.bumpStiffness = StopRate(StopLoadFactor * weight, d.bumpZone, stopBudget, ref clamped);
            d.droopStiffness = StopRate(weight, d.droopZone, stopBudget, ref clamped);
            d.bumpDamping = StopDamping(d.bumpStiffness, mass, dampingBudget);
            d.droopDamping = StopDamping(d.droopStiffness, mass, dampingBudget);
            d.stopRatesClamped = clamped;
            d.stopForceCap = StopCapFactor * weight;

            // The stiffer of bump and rebound damping decides the scale; 3500 N s/m on 337 kg at 0.02 s is well inside
            // the 8425 N s/m budget and keeps a scale of 1.
            float damper = RCCP_Math.Max(0f, s.damper) * RCCP_Math.Max(1f, s.damperReboundRatio);
            d.damperScale = damper > dampingBudget ? dampingBudget / damper : 1f;
            d.damperClamped = damper > dampingBudget ? (byte)1 : (byte)0;
            return d;
        }

        /// <summary>
        /// Axial force of the suspension in N, positive pushing the body away from the ground. An airborne wheel gives
        /// zero and forgets its rate history. Memory must persist between steps.
        /// </summary>
        public static RCCP_SuspensionForce Evaluate(RCCP_SuspensionSettings s, RCCP_SuspensionDerived d, RCCP_SuspensionInput input, ref RCCP_SuspensionMemory memory) {

            var f = new RCCP_SuspensionForce();
            if (!input.grounded) {
                memory = default;
                return f;
            }
            float travel = RCCP_Math.Max(s.travel, MinTravel);
            float c = Clamp(input.compression, 0f, travel);
            float rest = Clamp01(s.targetPosition) * travel;

            // The body's own approach speed carries no lag; the road's part is what the measured compression change does
            // not explain, smoothed because it comes from two sweeps. A fresh contact starts with no road rate.
            float roadRate = 0f;
            if (memory.wasGrounded && input.deltaTime > 0f) {
                float measured = (c - memory.lastCompression) / input.deltaTime;
                float limit = travel / input.deltaTime;
                roadRate = Clamp(memory.roadRate + (measured - input.bodyRate - memory.roadRate) * RoadRateBlend, -limit, limit);
                if (float.IsNaN(roadRate)) roadRate = 0f;
            }
            float rate = input.bodyRate + roadRate;
            memory.roadRate = roadRate;
            memory.lastCompression = c;
            memory.wasGrounded = true;

            // Rate k (1 + p (c / travel)²) integrated from rest, so the spring adds nothing at rest and the preload alone
            // holds the sprung weight there.
            float p = RCCP_Math.Max(0f, s.springProgression);
            f.spring = RCCP_Math.Max(0f, s.spring) * ((c - rest) + p * (c * c * c - rest * rest * rest) / (3f * travel * travel));
            f.preload = RCCP_Math.Max(0f, s.sprungMass) * RCCP_Math.Max(0f, input.gravityAlongAxis);
            // Positive rate is bump; rebound is damped damperReboundRatio times harder.
            float damper = RCCP_Math.Max(0f, s.damper) * d.damperScale;
            f.damper = rate >= 0f ? damper * rate : damper * RCCP_Math.Max(1f, s.damperReboundRatio) * rate;

            float bump = c - (travel - d.bumpZone);
            if (d.bumpZone > 0f && bump > 0f) {
                f.bumpStop = RCCP_Math.Min(d.stopForceCap, d.bumpStiffness * bump + d.bumpDamping * RCCP_Math.Max(0f, rate) * (bump / d.bumpZone));
            }
            // The droop stop takes the push away near full droop, so a wheel leaving the ground fades out rather than
            // dropping its preload at once.
            float droop = d.droopZone - c;
            if (d.droopZone > 0f && droop > 0f) {
                f.droopStop = -RCCP_Math.Min(d.stopForceCap, d.droopStiffness * droop + d.droopDamping * RCCP_Math.Max(0f, -rate) * (droop / d.droopZone));
            }
            f.compressionRate = rate;
            f.total = f.spring + f.preload + f.damper + f.bumpStop + f.droopStop;
            return f;
        }

        /// <summary>
        /// Anti-roll bar between a wheel pair: antiRoll (N/m) times the compression difference moves load to the more
        /// compressed side. Only a grounded wheel takes its share; transfer is the force on the left wheel.
        /// </summary>
        public static void ApplyAntiRoll(float antiRoll, float compressionA, float compressionB, float forceA, float forceB, bool groundedA, bool groundedB, out float left, out float right, out float transfer) {

            transfer = RCCP_Math.Max(0f, antiRoll) * (compressionA - compressionB);
            if (float.IsNaN(transfer) || float.IsInfinity(transfer)) transfer = 0f;
            left = groundedA ? forceA + transfer : forceA;
            right = groundedB ? forceB - transfer : forceB;
        }

        /// <summary>
        /// Smallest mass the body's rotation alone presents to a vertical push at any station (x, z from the centre of
        /// mass, body space): 1 / (τᵀ I⁻¹ τ) with τ = (-z, 0, x). Infinite when no station has a lever.
        /// </summary>
        public static float AngularEffectiveMass(Vector3 inertiaTensor, Quaternion inertiaTensorRotation, float[] stationsX, float[] stationsZ) {

            float result = float.PositiveInfinity;
            Quaternion inverse = Quaternion.Inverse(inertiaTensorRotation);
            int count = stationsX == null || stationsZ == null ? 0 : System.Math.Min(stationsX.Length, stationsZ.Length);
            for (int i = 0; i < count; i++) {
                // The lever is taken into the principal frame, where the inverse inertia is diagonal; a zero principal
                // moment (an unset tensor) is left out.
                Vector3 t = inverse * new Vector3(-stationsZ[i], 0f, stationsX[i]);
                float inverseMass = Inverse(inertiaTensor.x) * t.x * t.x + Inverse(inertiaTensor.y) * t.y * t.y + Inverse(inertiaTensor.z) * t.z * t.z;
                if (inverseMass > 0f) result = RCCP_Math.Min(result, 1f / inverseMass);
            }
            return result;
        }

        static float StopRate(float load, float zone, float budget, ref bool clamped) {

            if (!(zone > 0f)) return 0f;
            float rate = load / zone;
            if (rate > budget) {
                clamped = true;
                return budget;
            }
            return rate;
        }

        static float StopDamping(float stiffness, float mass, float budget) {

            // Critical damping of the stop on the corner mass, held inside the damping budget.
            return RCCP_Math.Min(2f * RCCP_Math.Sqrt(stiffness * mass), budget);
        }

        static float Inverse(float moment) {

            return moment > 0f ? 1f / moment : 0f;
        }

        static float Clamp01(float v) {

            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }

        static float Clamp(float v, float lo, float hi) {

            return v < lo ? lo : (v > hi ? hi : v);
        }
    }
}
