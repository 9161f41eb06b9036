using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The hood (first-person) camera mount of a vehicle. The player camera takes this object's pose in FPS mode. With
    /// motion enabled, the mount leans and travels with the vehicle's acceleration, braking and cornering.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_HoodCamera : MonoBehaviour
    {
        [Tooltip("Moves the view with the vehicle's acceleration. Off by default, so the view stays fixed on the mount.")]
        public RCCP_HoodMotionSettings motion = new RCCP_HoodMotionSettings();

        private readonly RCCP_HoodMotion hoodMotion = new RCCP_HoodMotion();
        private RCCP_CarController carController;
        private Vector3 mountPosition;
        private Quaternion mountRotation;

        private void Awake()
        {
            carController = GetComponentInParent<RCCP_CarController>(true);
            mountPosition = transform.localPosition;
            mountRotation = transform.localRotation;
        }

        private void OnEnable()
        {
            hoodMotion.Reset();
        }

        private void FixedUpdate()
        {
            if (!carController || !carController.Rigid)
                return;

            // One sample and one step per physics step, as the motion helper asks.
            Transform body = carController.transform;
            hoodMotion.Sample(carController.Rigid.linearVelocity, body.position, body.rotation, carController.IsGrounded, Time.fixedDeltaTime);
            hoodMotion.Step(motion, Time.fixedDeltaTime);
        }

        private void LateUpdate()
        {
            transform.localPosition = mountPosition + mountRotation * hoodMotion.Position;
            transform.localRotation = mountRotation * Quaternion.Euler(hoodMotion.EulerAngles);
        }
    }
}
