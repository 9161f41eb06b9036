/*
 * Steps of a minibus stop, from approach through alignment and stopping to boarding and
 * completion.
 */
namespace QualeVo.DrivingSandbox.MinibusRoute
{
    public enum MinibusRouteState
    {
        Unavailable,
        Approach,
        AlignForward,
        StopVehicle,
        Boarding,
        Complete
    }
}
