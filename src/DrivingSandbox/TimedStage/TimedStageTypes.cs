/*
 * Holds a gate segment as two 3D endpoints with a half width and half height, and the four phases
 * of a timed stage.
 */
namespace QualeVo.DrivingSandbox.TimedStage
{
    internal struct GateSegment
    {
        public double X0;
        public double Y0;
        public double Z0;
        public double X1;
        public double Y1;
        public double Z1;
        public double HalfWidth;
        public double HalfHeight;
    }

    public enum StageState
    {
        Idle,
        Waiting,
        Running,
        Finished
    }
}
