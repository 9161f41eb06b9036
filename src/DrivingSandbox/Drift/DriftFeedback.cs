/*
 * Feedback codes for a drift attempt: five reasons it is not scored, plus Scoring.
 */
namespace QualeVo.DrivingSandbox.Drift
{
    internal enum DriftFeedback
    {
        SpeedTooLow,
        OffGround,
        NotMovingForward,
        AngleTooShallow,
        AngleTooWide,
        Scoring
    }
}
