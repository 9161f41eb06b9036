/*
 * Outcome and phase values for a derby round; Setup shares Ready's value, so both names compare
 * equal.
 */
namespace QualeVo.DrivingSandbox.DestructionDerby
{
    public enum DerbyResult
    {
        None,
        Win,
        Loss,
        Draw
    }

    public enum DerbyState
    {
        Ready,
        Countdown,
        Running,
        Finished,
        Setup = Ready
    }
}
