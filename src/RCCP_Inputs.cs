using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// One set of control values: throttle, brake, handbrake, clutch and NOS from 0 to 1, steer from -1 (left) to 1
    /// (right). Scripts fill one and hand it to RCCP_Input.OverrideInputs or to a ControlHandle.
    /// </summary>
    [System.Serializable]
    [MovedFrom(true, "", null, null)]
    public class RCCP_Inputs
    {
        public float throttleInput;
        public float brakeInput;
        public float steerInput;
        public float handbrakeInput;
        public float clutchInput;
        public float nosInput;

        /// <summary>
        /// Releases every control.
        /// </summary>
        public void Reset()
        {
            throttleInput = brakeInput = steerInput = handbrakeInput = clutchInput = nosInput = 0f;
        }

        internal void CopyFrom(RCCP_Inputs other)
        {
            throttleInput = other.throttleInput;
            brakeInput = other.brakeInput;
            steerInput = other.steerInput;
            handbrakeInput = other.handbrakeInput;
            clutchInput = other.clutchInput;
            nosInput = other.nosInput;
        }
    }
}
