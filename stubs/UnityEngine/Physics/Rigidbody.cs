// Stand-in for the engine's API: Rigidbody, a Jitter2 body with the engine's conventions on top: pose of the
// transform, centre of mass and inertia from the colliders (or set), forces deferred to the physics step in
// every ForceMode, damping, kinematic bodies, constraints on axes, sleep threshold.
using System;
using System.Collections.Generic;
using Jitter2.Dynamics;
using JRigidBody = Jitter2.Dynamics.RigidBody;

namespace UnityEngine
{
    public sealed class Rigidbody : Component
    {
        float massValue = 1f;
        float linearDampingValue;
        float angularDampingValue = 0.05f;
        bool useGravityValue = true;
        bool isKinematicValue;
        bool detectCollisionsValue = true;
        RigidbodyConstraints constraintsValue;
        CollisionDetectionMode collisionModeValue;
        float maxAngularVelocityValue = Physics.defaultMaxAngularSpeed;
        float maxLinearVelocityValue = 1e16f;
        float sleepThresholdValue = Physics.sleepThreshold;
        bool automaticCenter = true, automaticTensor = true;
        Vector3 centerValue;
        Vector3 tensorValue = Vector3.one;
        Quaternion tensorRotationValue = Quaternion.identity;

        [NonSerialized] internal JRigidBody jb;
        [NonSerialized] internal bool registered;
        [NonSerialized] internal Vector3 pos;
        [NonSerialized] internal Quaternion rot = Quaternion.identity;
        [NonSerialized] internal int writtenVersion = int.MinValue;
        [NonSerialized] internal Vector3 vel, angVel;
        [NonSerialized] internal Vector3 force, torque, impulse, angularImpulse;
        [NonSerialized] internal bool hasMove, hasMoveRotation;
        [NonSerialized] internal Vector3 movePosition;
        [NonSerialized] internal Quaternion moveRotation;
        [NonSerialized] internal List<Collider> colliders = new List<Collider>();
        [NonSerialized] internal bool shapesDirty = true;
        [NonSerialized] internal Vector3 unitTensor = Vector3.one;
        [NonSerialized] internal Quaternion unitTensorRotation = Quaternion.identity;
        [NonSerialized] internal Vector3 stepVelocity, stepAngularVelocity, stepCenter;
        [NonSerialized] internal Vector3 substepVelocity, substepAngularVelocity;
        [NonSerialized] internal bool keepAwake;
        [NonSerialized] internal int lastPush;
        [NonSerialized] internal int order;

        void Awake() => PhysicsWorld.Register(this);

        // ---------------------------------------------------------------- settings

        public float mass
        {
            get => massValue;
            set
            {
                massValue = Mathf.Max(value, 1e-7f);
                if (automaticTensor) tensorValue = unitTensor * massValue;
                PhysicsWorld.ApplyMass(this);
            }
        }

        public float linearDamping { get => linearDampingValue; set => linearDampingValue = Mathf.Max(0f, value); }
        public float angularDamping { get => angularDampingValue; set => angularDampingValue = Mathf.Max(0f, value); }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float maxAngularVelocity { get => maxAngularVelocityValue; set => maxAngularVelocityValue = Mathf.Max(0f, value); }
        public float maxLinearVelocity { get => maxLinearVelocityValue; set => maxLinearVelocityValue = Mathf.Max(0f, value); }
        public float maxDepenetrationVelocity { get; set; } = Physics.defaultMaxDepenetrationVelocity;
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode
        {
            get => collisionModeValue;
            set { collisionModeValue = value; if (jb != null) jb.EnableCcd = value != CollisionDetectionMode.Discrete; }
        }

        public bool useGravity
        {
            get => useGravityValue;
            set { useGravityValue = value; if (jb != null) jb.AffectedByGravity = value; }
        }

        public bool isKinematic
        {
            get => isKinematicValue;
            set
            {
                if (isKinematicValue == value) return;
                isKinematicValue = value;
                if (value) { vel = Vector3.zero; angVel = Vector3.zero; }
                PhysicsWorld.MotionChanged(this);
            }
        }

        public bool detectCollisions { get => detectCollisionsValue; set => detectCollisionsValue = value; }

        public RigidbodyConstraints constraints
        {
            get => constraintsValue;
            set { constraintsValue = value; PhysicsWorld.ApplyMotionAxes(this); }
        }

        public float sleepThreshold
        {
            get => sleepThresholdValue;
            set { sleepThresholdValue = Mathf.Max(0f, value); PhysicsWorld.ApplySleep(this); }
        }

        // ---------------------------------------------------------------- mass properties

        public Vector3 centerOfMass
        {
            get => centerValue;
            // automaticCenter is private and is only ever turned off, so once this setter runs the
            // centre of mass stays as set. Unity's Rigidbody.ResetCenterOfMass goes back to the
            // centre computed from the colliders, and this stub has nothing like it.
            set { centerValue = value; automaticCenter = false; PhysicsWorld.MassChanged(this); }
        }

        public Vector3 inertiaTensor
        {
            get => tensorValue;
            set { tensorValue = value; automaticTensor = false; PhysicsWorld.ApplyMass(this); }
        }

        public Quaternion inertiaTensorRotation
        {
            get => tensorRotationValue;
            set { tensorRotationValue = value; automaticTensor = false; PhysicsWorld.ApplyMass(this); }
        }

        public bool automaticInertiaTensor
        {
            get => automaticTensor;
            set { automaticTensor = value; PhysicsWorld.MassChanged(this); }
        }

        public void ResetInertiaTensor() => automaticInertiaTensor = true;

        /// <summary>Takes the centre of mass and inertia computed from the colliders where they are automatic.</summary>
        internal void SetComputedMass(Vector3 center, Vector3 unitDiagonal, Quaternion unitRotation)
        {
            if (automaticCenter) centerValue = center;
            unitTensor = unitDiagonal;
            unitTensorRotation = unitRotation;
            if (automaticTensor)
            {
                tensorValue = unitDiagonal * massValue;
                tensorRotationValue = unitRotation;
            }
        }

        public Vector3 worldCenterOfMass
        {
            get
            {
                SyncPose();
                return pos + rot * centerValue;
            }
        }

        // ---------------------------------------------------------------- pose and velocity

        /// <summary>Takes the transform's pose when something else moved the transform since physics last wrote it.</summary>
        internal void SyncPose()
        {
            if (owner == null || !registered) return;
            Transform t = transform;
            if (t.version == writtenVersion) return;
            pos = t.position;
            rot = t.rotation;
            writtenVersion = t.version;
            PhysicsWorld.PushPose(this);
        }

        public Vector3 position
        {
            get
            {
                if (!registered) return transform.position;
                SyncPose();
                return pos;
            }
            set
            {
                if (!registered) { transform.position = value; return; }
                SyncPose();
                pos = value;
                PhysicsWorld.PushPose(this);
            }
        }

        public Quaternion rotation
        {
            get
            {
                if (!registered) return transform.rotation;
                SyncPose();
                return rot;
            }
            set
            {
                if (!registered) { transform.rotation = value; return; }
                SyncPose();
                rot = Quaternion.Normalize(value);
                PhysicsWorld.PushPose(this);
            }
        }

        public Vector3 linearVelocity
        {
            get => jb != null && !isKinematicValue ? PhysicsWorld.ToV(jb.Velocity) : vel;
            set
            {
                vel = value;
                if (jb != null && !isKinematicValue) jb.Velocity = PhysicsWorld.ToJ(value);
            }
        }

        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }

        public Vector3 angularVelocity
        {
            get => jb != null && !isKinematicValue ? PhysicsWorld.ToV(jb.AngularVelocity) : angVel;
            set
            {
                angVel = Vector3.ClampMagnitude(value, maxAngularVelocityValue);
                if (jb != null && !isKinematicValue) jb.AngularVelocity = PhysicsWorld.ToJ(angVel);
            }
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        /// <summary>Writes the body's pose to its transform now.</summary>
        public void PublishTransform()
        {
            if (!registered) return;
            SyncPose();
            transform.SetPositionAndRotation(pos, rot);
            writtenVersion = transform.version;
        }

        // ---------------------------------------------------------------- sleep

        // ---------------------------------------------------------------- forces (applied in the next physics step)

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!Finite(force)) return;
            switch (mode)
            {
                case ForceMode.Force: this.force += force; break;
                case ForceMode.Acceleration: this.force += force * massValue; break;
                case ForceMode.Impulse: impulse += force; break;
                case ForceMode.VelocityChange: impulse += force * massValue; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (!Finite(torque)) return;
            switch (mode)
            {
                case ForceMode.Force: this.torque += torque; break;
                case ForceMode.Acceleration: this.torque += WorldInertia(torque); break;
                case ForceMode.Impulse: angularImpulse += torque; break;
                case ForceMode.VelocityChange: angularImpulse += WorldInertia(torque); break;
            }
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (!Finite(force) || !Finite(position)) return;
            AddForce(force, mode);
            Vector3 arm = Vector3.Cross(position - worldCenterOfMass, force);
            switch (mode)
            {
                case ForceMode.Force: torque += arm; break;
                case ForceMode.Acceleration: torque += arm * massValue; break;
                case ForceMode.Impulse: angularImpulse += arm; break;
                case ForceMode.VelocityChange: angularImpulse += arm * massValue; break;
            }
        }

        /// <summary>The force added so far in this step, impulses counted as a force over the step; gravity not included.</summary>
        public Vector3 GetAccumulatedForce(float step) => force + (step > 0f ? impulse / step : Vector3.zero);
        public Vector3 GetAccumulatedTorque(float step) => torque + (step > 0f ? angularImpulse / step : Vector3.zero);

        static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

        // ---------------------------------------------------------------- inertia helpers

        Quaternion TensorFrame => rot * tensorRotationValue;

        /// <summary>World inertia times a vector.</summary>
        internal Vector3 WorldInertia(Vector3 v)
        {
            SyncPose();
            Quaternion f = TensorFrame;
            Vector3 l = Quaternion.Inverse(f) * v;
            return f * Vector3.Scale(l, tensorValue);
        }

        /// <summary>World inverse inertia times a vector (zero on zero-inertia axes).</summary>
        internal Vector3 WorldInverseInertia(Vector3 v)
        {
            if (isKinematicValue || jb == null) return Vector3.zero;
            Quaternion f = TensorFrame;
            Vector3 l = Quaternion.Inverse(f) * v;
            l = new Vector3(tensorValue.x > 0f ? l.x / tensorValue.x : 0f, tensorValue.y > 0f ? l.y / tensorValue.y : 0f, tensorValue.z > 0f ? l.z / tensorValue.z : 0f);
            return f * l;
        }
    }
}
