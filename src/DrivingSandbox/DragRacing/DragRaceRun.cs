/*
 * Tracks a single drag run from staging through countdown, launch and finish, driven entirely by
 * Advance calls. Each call passes the distance along the strip (negative behind the start line),
 * the lateral offset, the speed and the timestep. The state moves from Staging to Countdown,
 * Green, Racing and Finished, or it ends in FalseStart or OutOfLane. These three end states ignore
 * input until Reset. Crossings of the start and finish gates are timed by linear interpolation
 * within the step.
 */
using System;

namespace QualeVo.DrivingSandbox.DragRacing
{
    /// <summary>Pure, deterministic one-run state. The race subsystem feeds it finish-line and timestep inputs.</summary>
    internal sealed class DragRaceRun
    {
        private readonly double length;
        private readonly double halfWidth;
        private readonly double stagingDepth;
        private readonly double countdown;
        private double clock;
        private double greenTime;
        private double startTime;
        private double previousDistance;
        private double previousSpeed;
        internal DragRaceRun(double length, double halfWidth, double stagingDepth, double countdown)
        { this.length = length; this.halfWidth = halfWidth; this.stagingDepth = stagingDepth; this.countdown = countdown; }
        internal DragRaceState State { get; private set; }
        internal double ReactionSeconds { get; private set; }
        internal double ElapsedSeconds { get; private set; }
        internal double FinishSpeedKph { get; private set; }
        internal double CountdownRemaining => State == DragRaceState.Countdown ? Math.Max(0.0, greenTime - clock) : 0.0;
        internal void Reset() { State = DragRaceState.Staging; clock = greenTime = startTime = previousDistance = previousSpeed = 0.0; ReactionSeconds = ElapsedSeconds = FinishSpeedKph = 0.0; }
        internal void Advance(double distance, double lateral, double speed, double step)
        {
            if (State == DragRaceState.Finished || State == DragRaceState.FalseStart || State == DragRaceState.OutOfLane) return;
            var previousClock = clock; clock += step;
            var inLane = Math.Abs(lateral) <= halfWidth;
            // Being on stage means being in the lane and inside the strip behind the line. With a
            // stagingDepth of 1, that is a distance from -1 up to, but not including, 0.
            var onStage = inLane && distance >= -stagingDepth && distance < 0.0;
            // The countdown arms only once the car is nearly stationary on stage. Green is then
            // scheduled at a fixed delay from this step's clock.
            if (State == DragRaceState.Staging) { if (onStage && speed <= .25) { greenTime = clock + countdown; State = DragRaceState.Countdown; } }
            else if (State == DragRaceState.Countdown || State == DragRaceState.Green)
            {
                // Crossing the line during Countdown or Green ends the start phase. Reaction time
                // is the interpolated crossing time minus the green time, and any value more
                // negative than a tiny tolerance counts as a false start.
                if (inLane && previousDistance < 0.0 && distance >= 0.0)
                {
                    var at = previousClock + step * CrossingFraction(distance, 0.0); var reaction = at - greenTime;
                    if (reaction < -.0000001) State = DragRaceState.FalseStart;
                    else { ReactionSeconds = Math.Max(0.0, reaction); startTime = at; State = DragRaceState.Racing; }
                }
                else if (!onStage) State = DragRaceState.Staging;
                else if (clock >= greenTime) State = DragRaceState.Green;
            }
            // This check runs in the same call that launched, so the launch step is immediately
            // checked for lane and finish.
            if (State == DragRaceState.Racing)
            {
                if (!inLane || distance < -stagingDepth) State = DragRaceState.OutOfLane;
                else if (previousDistance < length && distance >= length)
                { var fraction = CrossingFraction(distance, length); ElapsedSeconds = previousClock + step * fraction - startTime; FinishSpeedKph = (previousSpeed + (speed - previousSpeed) * fraction) * 3.6; State = DragRaceState.Finished; }
                else ElapsedSeconds = clock - startTime;
            }
            // The previous sample is stored on every call, staging included, so the first crossing
            // test compares against the last real position.
            previousDistance = distance; previousSpeed = speed;
        }
        /// <summary>
        /// Returns the fraction of the step at which the gate was reached. For example, going from
        /// -0.2 to 0.3 across gate 0 gives 0.4. Callers invoke it only when previousDistance is
        /// below the gate and distance has reached it, so the divisor is positive.
        /// </summary>
        private double CrossingFraction(double distance, double gate) => (gate - previousDistance) / (distance - previousDistance);
    }
}
