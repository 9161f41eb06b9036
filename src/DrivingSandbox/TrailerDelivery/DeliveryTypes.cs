/*
 * Defines instruction steps for a trailer delivery and a separate, coarser set of delivery phases.
 */
namespace QualeVo.DrivingSandbox.TrailerDelivery
{
    public enum DeliveryInstruction
    {
        Ready,
        Hitch,
        ExitBay,
        EnterBay,
        Align,
        Stop,
        Hold,
        Complete
    }

    public enum DeliveryState
    {
        Idle,
        WaitingForHitch,
        Driving,
        Parking,
        Delivered
    }
}
