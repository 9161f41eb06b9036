using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// A blurred disc over a wheel, shown while the wheel spins fast and hidden while it turns slowly enough to see its
    /// spokes. It sits under the wheel model, so it follows the wheel. Bounds measurements leave it out.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_WheelBlur : MonoBehaviour
    {
        [Tooltip("The wheel whose speed shows or hides the blur. If empty, the code finds the wheel whose model holds this object.")]
        public RCCP_WheelCollider wheelCollider;

        [Tooltip("Sets the wheel speed, in revolutions per minute, above which the blur shows.")]
        [Min(0f)]
        public float blurRPM = 300f;

        private Renderer[] renderers;

        private void Awake()
        {
            renderers = GetComponentsInChildren<Renderer>(true);

            if (!wheelCollider)
            {
                RCCP_CarController car = GetComponentInParent<RCCP_CarController>(true);
                if (car)
                {
                    foreach (RCCP_WheelCollider wheel in car.AllWheelColliders)
                    {
                        if (wheel.wheelModel && transform.IsChildOf(wheel.wheelModel))
                            wheelCollider = wheel;
                    }
                }
            }
        }

        private void LateUpdate()
        {
            bool show = wheelCollider && wheelCollider.IsLive && Mathf.Abs(wheelCollider.Rpm) > blurRPM;
            foreach (Renderer blur in renderers)
                blur.enabled = show;
        }
    }
}
