/*
 * A value type that copies one body's velocities, mass, inertia, gravity and speed limits into
 * fields; assigning it copies every field, so a stored snapshot does not change when the body
 * changes.
 */
using UnityEngine;
using UnityEngine.Jobs;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Snapshot of a simulated body's Rigidbody state.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public struct RCCP_BodyState
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public Vector3 centerOfMass;
        public Vector3 gravity;
        public float mass;
        public Vector3 inertiaTensor;
        public Quaternion inertiaRotation;
        public float maxLinearVelocity;
        public float maxAngularVelocity;
    }
}
