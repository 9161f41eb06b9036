/*
 * Outcome of a stunt landing: none yet, landed, or one of four failure reasons.
 */
namespace QualeVo.DrivingSandbox.StuntArena
{
    public enum StuntLandingResult
    {
        None,
        Landed,
        TooShort,
        MissedPad,
        BadAlignment,
        Interrupted
    }
}
