/*
 * State machine for one trailer delivery, advanced by Step with the hitch, bay, alignment and stop
 * checks its caller samples. Start arms a run and Reset returns it to idle. Step picks the first
 * unmet requirement as the instruction, accumulates hold time only while all are met, and returns
 * true only on the step that completes the delivery.
 */
namespace QualeVo.DrivingSandbox.TrailerDelivery
{
    internal sealed class DeliveryRun
    {
        private double heldSeconds;
        private bool leftBay;

        public DeliveryState State { get; private set; }
        public DeliveryInstruction Instruction { get; private set; }
        public float HeldSeconds => (float)heldSeconds;

        public void Start()
        {
            Reset();
            State = DeliveryState.WaitingForHitch;
            Instruction = DeliveryInstruction.Hitch;
        }

        public void Reset()
        {
            heldSeconds = 0d;
            leftBay = false;
            State = DeliveryState.Idle;
            Instruction = DeliveryInstruction.Ready;
        }

        public bool Step(bool hitched, bool inside, bool aligned, bool stopped, double deltaSeconds, float holdDuration)
        {
            if (State == DeliveryState.Idle || State == DeliveryState.Delivered) return false;

            if (!hitched)
            {
                heldSeconds = 0d;
                State = DeliveryState.WaitingForHitch;
                Instruction = DeliveryInstruction.Hitch;
                return false;
            }

            // leftBay latches: the trailer must leave the bay once before reversing in counts.
            // Only Reset clears it, so losing the hitch does not require leaving again.
            if (!inside) leftBay = true;

            if (!leftBay) Instruction = DeliveryInstruction.ExitBay;
            else if (!inside) Instruction = DeliveryInstruction.EnterBay;
            else if (!aligned) Instruction = DeliveryInstruction.Align;
            else if (!stopped) Instruction = DeliveryInstruction.Stop;
            else Instruction = DeliveryInstruction.Hold;

            if (Instruction != DeliveryInstruction.Hold)
            {
                heldSeconds = 0d;
                State = DeliveryState.Driving;
                return false;
            }

            heldSeconds += deltaSeconds;
            // The 1e-6 margin lets summed frame times finish on time; e.g. a 2 s hold at 0.02 s
            // steps completes on the 100th Step despite rounding.
            if (heldSeconds + 1e-6 < holdDuration)
            {
                State = DeliveryState.Parking;
                return false;
            }

            State = DeliveryState.Delivered;
            Instruction = DeliveryInstruction.Complete;
            return true;
        }
    }
}
