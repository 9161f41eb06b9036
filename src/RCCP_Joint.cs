/*
 * Takes a snapshot of a ConfigurableJoint's settings and of its Transform's parent and local pose,
 * then writes that snapshot back. GetProperties fills the fields from a joint, and SetProperties
 * restores the part first: parent, local position and rotation, then connected body, anchor, axis,
 * motions and limits, and then it forces projection. GetProperties must run before SetProperties.
 * If it hasn't, the fields still hold their defaults, such as a null parent, which SetParent takes
 * as the scene root. LockPart and LoosePart are static and change only the six motion modes of a
 * live joint, so they never alter a stored snapshot.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{

    /// <summary>
    /// Properties of the ConfigurableJoint.
    /// </summary>
    [System.Serializable]
    [MovedFrom(true, "", null, null)]
    public class RCCP_Joint
    {

        [Tooltip("Stores the Rigidbody that the ConfigurableJoint connects to. A detachable part copies this value from its joint in Awake and writes the value back when the part is repaired.")]
        public Rigidbody connectedBody;

        [Tooltip("Stores the anchor position of the ConfigurableJoint, in the local space of the part. A detachable part copies this value in Awake and writes the value back when the part is repaired.")]
        public Vector3 anchor;

        [Tooltip("Stores the primary axis of the ConfigurableJoint, in local space. A detachable part copies this value in Awake and writes the value back when the part is repaired.")]
        public Vector3 axis;

        /// <summary>
        /// These fields are internal, so Unity does not serialize them, and they hold values only
        /// from a GetProperties call in the running session.
        /// </summary>
        internal ConfigurableJointMotion jointMotionAngularX, jointMotionAngularY, jointMotionAngularZ, jointMotionX, jointMotionY, jointMotionZ;

        /// <summary>
        /// The limits are not saved with the scene either, so, like the motion fields, they must be
        /// captured at runtime before a restore.
        /// </summary>
        [System.NonSerialized]
        [Tooltip("Stores the linear movement limit of the ConfigurableJoint. A detachable part copies this value in Awake and writes the value back when the part is repaired.")]
        public SoftJointLimit linearLimit;

        [System.NonSerialized]
        [Tooltip("Stores the lower rotation limit of the ConfigurableJoint around the X axis. A detachable part copies this value in Awake and writes the value back when the part is repaired.")]
        public SoftJointLimit lowAngularXLimit;

        [System.NonSerialized]
        [Tooltip("Stores the upper rotation limit of the ConfigurableJoint around the X axis. A detachable part copies this value in Awake and writes the value back when the part is repaired.")]
        public SoftJointLimit highAngularXLimit;

        [System.NonSerialized]
        [Tooltip("Stores the rotation limit of the ConfigurableJoint around the Y axis. A detachable part copies this value in Awake and writes the value back when the part is repaired.")]
        public SoftJointLimit angularYLimit;

        [System.NonSerialized]
        [Tooltip("Stores the rotation limit of the ConfigurableJoint around the Z axis. A detachable part copies this value in Awake and writes the value back when the part is repaired.")]
        public SoftJointLimit angularZLimit;

        [Tooltip("Stores the local position of the part before the part detaches. When the part is repaired, the code moves the part back to this position.")]
        public Vector3 orgLocalPosition;

        [Tooltip("Stores the local rotation of the part before the part detaches. When the part is repaired, the code turns the part back to this rotation.")]
        public Quaternion orgLocalRotation;

        [Tooltip("Stores the parent Transform of the part before the part detaches. When the part is repaired, the code attaches the part to this parent again.")]
        public Transform orgParent;

        /// <summary>
        /// Sets the properties of the Joint.
        /// </summary>
        /// <param name="targetJoint"></param>
        public void SetProperties(ConfigurableJoint targetJoint)
        {

            // Reparenting must come before the local pose. Local values are relative to the
            // parent, and SetParent keeps the world pose by default, so reparenting after the pose
            // would change the local values just written.
            targetJoint.transform.SetParent(orgParent);
            targetJoint.transform.localPosition = orgLocalPosition;
            targetJoint.transform.localRotation = orgLocalRotation;

            targetJoint.connectedBody = connectedBody;
            targetJoint.anchor = anchor;
            targetJoint.axis = axis;

            // The stored motion modes replace whatever LockPart or LoosePart last set on the
            // joint.
            targetJoint.angularXMotion = jointMotionAngularX;
            targetJoint.angularYMotion = jointMotionAngularY;
            targetJoint.angularZMotion = jointMotionAngularZ;
            targetJoint.xMotion = jointMotionX;
            targetJoint.yMotion = jointMotionY;
            targetJoint.zMotion = jointMotionZ;

            // Each limit takes effect only on the axes whose restored motion is Limited. Locked
            // and Free axes ignore it.
            targetJoint.linearLimit = linearLimit;
            targetJoint.lowAngularXLimit = lowAngularXLimit;
            targetJoint.highAngularXLimit = highAngularXLimit;
            targetJoint.angularYLimit = angularYLimit;
            targetJoint.angularZLimit = angularZLimit;

            // The snapshot holds no projection settings, so every restore sets this fixed mode. A
            // zero angle and a zero distance mean that any drift past the constraints is projected
            // back.
            targetJoint.projectionMode = JointProjectionMode.PositionAndRotation;
            targetJoint.projectionAngle = 0f;
            targetJoint.projectionDistance = 0f;

        }

        /// <summary>
        /// Gets the properties of the Joint.
        /// </summary>
        /// <param name="joint"></param>
        public void GetProperties(ConfigurableJoint joint)
        {

            // This mirrors SetProperties field for field, except for projection, which is never
            // read.
            connectedBody = joint.connectedBody;
            anchor = joint.anchor;
            axis = joint.axis;

            jointMotionAngularX = joint.angularXMotion;
            jointMotionAngularY = joint.angularYMotion;
            jointMotionAngularZ = joint.angularZMotion;
            jointMotionX = joint.xMotion;
            jointMotionY = joint.yMotion;
            jointMotionZ = joint.zMotion;

            linearLimit = joint.linearLimit;
            lowAngularXLimit = joint.lowAngularXLimit;
            highAngularXLimit = joint.highAngularXLimit;
            angularYLimit = joint.angularYLimit;
            angularZLimit = joint.angularZLimit;

            // The pose comes from the joint's own Transform and is relative to the parent at the
            // time of this call. If GetProperties runs again after the part has detached, the
            // later values overwrite the original pose.
            orgLocalPosition = joint.transform.localPosition;
            orgLocalRotation = joint.transform.localRotation;
            orgParent = joint.transform.parent;

        }

        /// <summary>
        /// Locks the Joint.
        /// </summary>
        /// <param name="joint"></param>
        public static void LockPart(ConfigurableJoint joint)
        {
            // Only the motion modes change, and the limits and any snapshot stay as they were, so
            // SetProperties can later bring back the stored modes.
            joint.angularXMotion = ConfigurableJointMotion.Locked;
            joint.angularYMotion = ConfigurableJointMotion.Locked;
            joint.angularZMotion = ConfigurableJointMotion.Locked;
            joint.xMotion = ConfigurableJointMotion.Locked;
            joint.yMotion = ConfigurableJointMotion.Locked;
            joint.zMotion = ConfigurableJointMotion.Locked;
        }

        /// <summary>
        /// Releases the Joint.
        /// </summary>
        /// <param name="joint"></param>
        public static void LoosePart(ConfigurableJoint joint)
        {
            // Free axes ignore their limits, and no stored field changes, so a later SetProperties
            // call can still bring back the original constraints.
            joint.angularXMotion = ConfigurableJointMotion.Free;
            joint.angularYMotion = ConfigurableJointMotion.Free;
            joint.angularZMotion = ConfigurableJointMotion.Free;
            joint.xMotion = ConfigurableJointMotion.Free;
            joint.yMotion = ConfigurableJointMotion.Free;
            joint.zMotion = ConfigurableJointMotion.Free;
        }

    }

}
