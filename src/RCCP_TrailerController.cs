using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// A trailer: a body on its own wheels that hitches to a towing vehicle. The hitch is the ConfigurableJoint on the
    /// trailer, its anchor at the tip of the drawbar. Attached, the joint holds that point on the towing vehicle's
    /// hitch (the position of its RCCP_TrailerAttacher) and leaves every rotation free; detached, it holds nothing.
    /// The towing vehicle's attacher lists the trailer as attachedTrailer while they are hitched.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Rigidbody))]
    public class RCCP_TrailerController : MonoBehaviour
    {
        [Tooltip("The hitch joint on the trailer. Its anchor is the tip of the drawbar. If empty, the ConfigurableJoint on this object is used.")]
        [SerializeField] private ConfigurableJoint joint;

        private RCCP_CarController towVehicle;

        /// <summary>
        /// The hitch joint. Its connectedBody is the towing vehicle's Rigidbody while hitched, null otherwise.
        /// </summary>
        public ConfigurableJoint Joint
        {
            get
            {
                if (joint == null)
                    joint = GetComponent<ConfigurableJoint>();

                return joint;
            }
        }

        private void Awake()
        {
            // A trailer starts loose, whatever the joint was saved with.
            if (Joint && !towVehicle)
                Release();
        }

        /// <summary>
        /// Hitches the trailer to the vehicle: the drawbar tip is joined to the vehicle's hitch point. A trailer hitched
        /// to another vehicle is detached from it first.
        /// </summary>
        public void AttachTrailer(RCCP_CarController vehicle)
        {
            if (!vehicle || !vehicle.Rigid || !Joint || vehicle == towVehicle)
                return;

            if (towVehicle)
                DetachTrailer();

            towVehicle = vehicle;
            RCCP_TrailerAttacher hitch = Attacher(vehicle);
            Vector3 hitchPoint = hitch ? hitch.transform.position : transform.TransformPoint(Joint.anchor);

            Joint.autoConfigureConnectedAnchor = false;
            Joint.connectedAnchor = vehicle.transform.InverseTransformPoint(hitchPoint);
            Joint.xMotion = Joint.yMotion = Joint.zMotion = ConfigurableJointMotion.Locked;
            Joint.angularXMotion = Joint.angularYMotion = Joint.angularZMotion = ConfigurableJointMotion.Free;
            Joint.connectedBody = vehicle.Rigid;

            if (hitch)
                hitch.attachedTrailer = this;
        }

        /// <summary>
        /// Unhitches the trailer: the joint lets go and the towing vehicle's attacher forgets it.
        /// </summary>
        public void DetachTrailer()
        {
            RCCP_TrailerAttacher hitch = Attacher(towVehicle);

            if (hitch && hitch.attachedTrailer == this)
                hitch.attachedTrailer = null;

            towVehicle = null;

            if (Joint)
                Release();
        }

        // Every motion free and no connected body: the joint constrains nothing.
        private void Release()
        {
            Joint.connectedBody = null;
            Joint.xMotion = Joint.yMotion = Joint.zMotion = ConfigurableJointMotion.Free;
            Joint.angularXMotion = Joint.angularYMotion = Joint.angularZMotion = ConfigurableJointMotion.Free;
        }

        private static RCCP_TrailerAttacher Attacher(RCCP_CarController vehicle)
        {
            return vehicle && vehicle.OtherAddonsManager ? vehicle.OtherAddonsManager.TrailAttacher : null;
        }
    }
}
