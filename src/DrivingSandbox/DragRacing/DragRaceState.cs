/*
 * Phases of a drag race, with false start and leaving the lane as two separate ways it can end.
 */
namespace QualeVo.DrivingSandbox.DragRacing
{
    public enum DragRaceState
    {
        Staging,
        Countdown,
        Green,
        Racing,
        Finished,
        FalseStart,
        OutOfLane
    }
}
