namespace QualeVo.DrivingSandbox.TimedStage
{
    /// <summary>
    /// State of a timed run.
    /// </summary>
    public enum StageState
    {
        /// <summary>No race is active.</summary>
        Idle,
        /// <summary>The clock starts at the start gate.</summary>
        Waiting,
        /// <summary>The timer is running.</summary>
        Running,
        /// <summary>Finish gate passed.</summary>
        Finished
    }

    /// <summary>
    /// One vehicle-movement segment relative to a gate.
    /// </summary>
    public struct GateSegment
    {
        /// <summary>
        /// Local start X.
        /// </summary>
        public double X0;

        /// <summary>
        /// Local start Y.
        /// </summary>
        public double Y0;

        /// <summary>
        /// Local start Z.
        /// </summary>
        public double Z0;

        /// <summary>
        /// Local end X.
        /// </summary>
        public double X1;

        /// <summary>
        /// Local end Y.
        /// </summary>
        public double Y1;

        /// <summary>
        /// Local end Z.
        /// </summary>
        public double Z1;

        /// <summary>
        /// Half of the gate width.
        /// </summary>
        public double HalfWidth;

        /// <summary>
        /// Half of the gate height.
        /// </summary>
        public double HalfHeight;
    }

    /// <summary>
    /// Clock across ordered gates.
    /// </summary>
    internal sealed class TimedStageRun
    {
        public StageState State { get; private set; }
        public double ElapsedSeconds { get; private set; }
        public int GatesPassed { get; private set; }

        public void Arm()
        {
            Reset();
            State = StageState.Waiting;
        }

        public void Reset()
        {
            ElapsedSeconds = 0;
            GatesPassed = 0;
            State = StageState.Idle;
        }

        /// <summary>
        /// Advances the clock through every gate the sample crossed, in order.
        /// Gates already passed are not read again.
        /// </summary>
        /// <param name="displacement">
        /// Distance since the previous sample. Infinite when there is no previous
        /// sample.
        /// </param>
        public bool Step(double deltaSeconds, double displacement, double speed, GateSegment[] gates)
        {
            if ((State != StageState.Waiting && State != StageState.Running) || deltaSeconds <= 0)
            {
                return false;
            }
            // A jump beyond three times the distance expected at this speed, and beyond 5 metres,
            // is treated as a teleport and crosses nothing. Example: 20 m/s over 0.02 s allows 5
            // metres.
            if (displacement <= System.Math.Max(5, 3 * speed * deltaSeconds))
            {
                double previous = 0;
                // Gates are tested in order and must be hit at non-decreasing fractions along the
                // segment, so one fast step can cross several gates but never out of order.
                while (GatesPassed < gates.Length && TryCross(gates[GatesPassed], out double fraction) && fraction >= previous)
                {
                    previous = fraction;
                    GatesPassed++;
                    if (GatesPassed == 1)
                    {
                        // The clock starts at minus the part of the step before the crossing; the
                        // full step added below leaves only the part after it.
                        ElapsedSeconds = -fraction * deltaSeconds;
                        State = StageState.Running;
                        continue;
                    }
                    if (GatesPassed == gates.Length)
                    {
                        // Only the part of the step up to the finish crossing is added, giving
                        // sub-step finish timing.
                        ElapsedSeconds += fraction * deltaSeconds;
                        State = StageState.Finished;
                        return true;
                    }
                }
            }
            // A Waiting run never accumulates time until the start gate is crossed.
            if (State == StageState.Running)
            {
                ElapsedSeconds += deltaSeconds;
            }
            return false;
        }

        /// <summary>
        /// Reads a segment against the gate frame's plane, crossed from local -Z
        /// to +Z, and returns the crossing fraction along the segment.
        /// </summary>
        public static bool TryCross(in GateSegment gate, out double fraction)
        {
            fraction = 0;
            // Written as negated comparisons so a NaN coordinate fails the test; only a move from
            // behind to on or in front of the plane counts.
            if (!(gate.Z0 < 0) || !(gate.Z1 >= 0))
            {
                return false;
            }
            // Linear interpolation to Z equals 0. Example: Z0 of -1 and Z1 of 3 give fraction
            // 0.25. Z0 below 0 and Z1 at least 0 keep the divisor positive.
            fraction = gate.Z0 / (gate.Z0 - gate.Z1);
            return System.Math.Abs(gate.X0 + fraction * (gate.X1 - gate.X0)) <= gate.HalfWidth
                && System.Math.Abs(gate.Y0 + fraction * (gate.Y1 - gate.Y0)) <= gate.HalfHeight;
        }
    }
}
