/*
 * Holds drift scoring state without Unity. Start stores the parameters and begins a countdown,
 * then each Step takes car-local planar velocity and elapsed time and classifies the motion as a
 * DriftFeedback. While scoring it adds points scaled by angle and combo. The combo grows by
 * comboStep for each full comboInterval of accumulated drift, up to maxCombo, and drops to 1 after
 * comboGrace seconds without scoring. Reset clears progress without starting and keeps the last
 * parameters.
 */
using System;

namespace QualeVo.DrivingSandbox.Drift
{
    /// <summary>Scores drift angle over time. Independent of Unity.</summary>
    internal sealed class DriftRun
    {
        public float Score { get; private set; }

        public float RemainingSeconds => (float)remainingSeconds;
        public float Combo { get; private set; } = 1f;
        public bool IsRunning { get; private set; }
        public DriftFeedback Feedback { get; private set; }

        internal const float DefaultPointsPerSecond = 100f;
        internal const float DefaultComboStep = 0.25f;
        internal const float DefaultMaxCombo = 2f;
        internal const float DefaultComboInterval = 2f;
        internal const float DefaultComboGrace = 0.35f;

        private float pointsPerSecond;
        private float comboStep;
        private float maxCombo;
        private float comboInterval;
        private float comboGrace;

        /// <summary>
        /// Absorbs rounding so that, for example, twenty 0.1 s steps reach a 2 s combo threshold.
        /// </summary>
        private const double TimeTolerance = 1.0 / 1000000.0;

        /// <summary>
        /// Scoring time since the last combo reset; interruptions shorter than comboGrace do not
        /// clear it.
        /// </summary>
        private double driftSeconds;
        /// <summary>
        /// Consecutive non-scoring time; any scoring step sets it back to 0.
        /// </summary>
        private double interruptionSeconds;
        private double remainingSeconds;

        public void Start(float durationSeconds,
            float pointsPerSecond = DefaultPointsPerSecond,
            float comboStep = DefaultComboStep,
            float maxCombo = DefaultMaxCombo,
            float comboInterval = DefaultComboInterval,
            float comboGrace = DefaultComboGrace)
        {
            Reset(durationSeconds);
            this.pointsPerSecond = pointsPerSecond;
            this.comboStep = comboStep;
            this.maxCombo = maxCombo;
            this.comboInterval = comboInterval;
            this.comboGrace = comboGrace;
            IsRunning = true;
        }

        public void Reset(float durationSeconds)
        {
            Score = 0f;
            Combo = 1f; driftSeconds = 0d;
            interruptionSeconds = 0d;
            remainingSeconds = durationSeconds;
            IsRunning = false;
            Feedback = DriftFeedback.SpeedTooLow;
        }

        /// <summary>Advances the run from the car-local planar velocity.</summary>
        public void Step(float lateral, float forward, bool grounded, double deltaSeconds,
            float minimumSpeedKph, float minimumAngle, float maximumAngle)
        {
            // Zero or negative deltas and steps after the run ended change nothing.
            if (!IsRunning || deltaSeconds <= 0d) return;

            // Clamping to the remaining time keeps the last step from scoring past the end.
            double seconds = Math.Min(remainingSeconds, deltaSeconds);

            // Taking the absolute lateral value makes left and right slides equal; lateral 5 and
            // forward 5 give 45°, and a negative forward gives more than 90°.
            float angle = (float)(System.Math.Atan2(Math.Abs(lateral), forward) * 180d / System.Math.PI);
            // The 3.6 factor converts metres per second to km/h; comparing squares avoids a square
            // root.
            float squaredSpeedKph = (lateral * lateral + forward * forward) * (3.6f * 3.6f);

            // Checks run in priority order. The negated comparisons make NaN inputs fail, so a NaN
            // speed reports SpeedTooLow.
            if (!grounded) Feedback = DriftFeedback.OffGround;
            else if (!(squaredSpeedKph >= minimumSpeedKph * minimumSpeedKph)) Feedback = DriftFeedback.SpeedTooLow;
            else if (!(forward > 0f)) Feedback = DriftFeedback.NotMovingForward;
            else if (!(angle >= minimumAngle)) Feedback = DriftFeedback.AngleTooShallow;
            else if (!(angle <= maximumAngle)) Feedback = DriftFeedback.AngleTooWide;
            else Feedback = DriftFeedback.Scoring;

            if (Feedback == DriftFeedback.Scoring)
            {
                interruptionSeconds = 0d;
                // Uses the combo from before this step. For example, 30° of 60, 100 pts/s, combo
                // 1.25 and 0.02 s give 100×0.5×1.25×0.02=1.25 points.
                Score += pointsPerSecond * (angle / maximumAngle) * Combo * (float)seconds;
                driftSeconds += seconds;

                // Monotonic thresholds are independent of frame grouping.
                float steps = (float)Math.Floor(
                    (driftSeconds + TimeTolerance) / comboInterval);

                Combo = Math.Min(maxCombo, 1f + comboStep * steps);
            }
            else
            {
                interruptionSeconds += seconds;

                // With a grace of 0.35 s, interruptions add up and the combo resets once they
                // reach 0.35 s in a row; a grace of 0 resets it on the first non-scoring step.
                if (interruptionSeconds + TimeTolerance >= comboGrace)
                {
                    driftSeconds = 0d;
                    Combo = 1f;
                }
            }

            remainingSeconds -= seconds;

            // Within the tolerance, the clock snaps to exactly 0 and the run stops.
            if (remainingSeconds <= TimeTolerance)
            {
                remainingSeconds = 0d;
                IsRunning = false;
            }
        }
    }
}
