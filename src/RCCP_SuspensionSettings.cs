using System;

namespace QualeVo {

    /// <summary>
    /// Suspension settings of one wheel as plain data (no Monobehaviour). Compression runs from 0 at full droop to travel
    /// at full bump; the wheel rests at targetPosition * travel.
    /// </summary>
    [Serializable, UnityEngine.Scripting.APIUpdating.MovedFrom(true, "", null, null)]
    public struct RCCP_SuspensionSettings {

        /// <summary>Travel in world meters.</summary>
        public float travel;

        /// <summary>Rest position along the travel, 0 at full droop and 1 at full bump.</summary>
        public float targetPosition;

        /// <summary>Spring rate at rest in N/m.</summary>
        public float spring;

        /// <summary>Bump damping in N s/m; rebound uses damper * damperReboundRatio.</summary>
        public float damper;

        /// <summary>Body mass carried by this wheel in kg. Its weight is the preload that holds the rest position.</summary>
        public float sprungMass;

        /// <summary>Extra spring rate at full bump as a ratio of the rest rate; it grows with the square of compression.</summary>
        public float springProgression;

        public float damperReboundRatio;

        /// <summary>Width of the bump stop before full bump, in world meters. 0 disables the stop.</summary>
        public float bumpStopZone;

        /// <summary>Width of the droop stop after full droop, in world meters. 0 disables the stop.</summary>
        public float droopStopZone;

        /// <summary>Smallest mass the body's rotation presents at a wheel station, in kg.</summary>
        public float angularMass;

        /// <summary>Roll stiffness added by the anti-roll bar, in N/m (twice the bar's per-wheel stiffness).</summary>
        public float rollStiffnessExtra;

        /// <summary>Settings for the given travel, rest position, rates and sprung mass; the rest keeps linear, symmetric defaults.</summary>
        public static RCCP_SuspensionSettings Create(float travel, float targetPosition, float spring, float damper, float sprungMass) {

            // Stored unvalidated; RCCP_Suspension.Derive applies the floors and clamps.
            return new RCCP_SuspensionSettings {
                travel = travel,
                targetPosition = targetPosition,
                spring = spring,
                damper = damper,
                sprungMass = sprungMass,
                springProgression = 0f,
                damperReboundRatio = 1f,
                bumpStopZone = 0.03f,
                droopStopZone = 0.02f,
                angularMass = 0f,
                rollStiffnessExtra = 0f
            };
        }
    }
}
