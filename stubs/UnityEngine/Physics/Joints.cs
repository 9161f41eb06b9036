// Stand-in for the engine's API: Joint, HingeJoint (a free hinge) and ConfigurableJoint with their value types, mapped
// to Jitter2 constraints (ball socket, fixed angle, hinge angle, twist and cone limits, point on line or plane,
// distance limit); the angular drives and the hinge spring are applied as implicit torques each step, and a
// ConfigurableJoint's projection sets a strayed body back on its locked axes. JointBuilder makes the constraints
// from a joint's anchors and frame.
using System;
using System.Collections.Generic;
using Jitter2.Dynamics.Constraints;
using Jitter2.LinearMath;
using JRigidBody = Jitter2.Dynamics.RigidBody;

namespace UnityEngine
{
    /// <summary>
    /// Maps engine-style joint components onto Jitter2 constraints. A property change marks the
    /// joint's shared JointState dirty. A JointBuilder then reads the joint's anchors, axis frame
    /// and reference rotation to create ball-socket, angle, twist, cone, line, plane or distance
    /// constraints, and records them in that state. Angular constraints are set up with the body
    /// briefly turned to the reference pose, so their angles count from the pose where the joint
    /// was made. Before each step, the hinge spring and the angular drives add a capped implicit
    /// torque by changing angular velocities directly, and ConfigurableJoint projection moves a
    /// strayed body's pose back onto its locked axes.
    /// </summary>
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }
    public enum RotationDriveMode { XYAndZ = 0, Slerp = 1 }
    public enum JointProjectionMode { None = 0, PositionAndRotation = 1, PositionOnly = 2 }

    /// <summary>
    /// Carries only limit, while Unity's SoftJointLimit also has bounciness and contactDistance.
    /// </summary>
    public struct SoftJointLimit
    {
        public float limit { get; set; }
    }

    public struct JointDrive
    {
        public float positionSpring { get; set; }
        public float positionDamper { get; set; }
        public float maximumForce { get; set; }
        public bool useAcceleration { get; set; }
    }

    public struct JointSpring
    {
        public float spring;
        public float damper;
        public float targetPosition;
    }

    /// <summary>Runtime state of a joint in the physics world.</summary>
    internal sealed class JointState
    {
        public readonly List<Constraint> constraints = new List<Constraint>();
        public Constraint linear, angular;
        public bool dirty = true, built, hasReference, broken;
        public Quaternion reference = Quaternion.identity, frame = Quaternion.identity;
        public Rigidbody body, connected;
        public Vector3 force, torque, linearImpulse, angularImpulse;
    }

    [RequireComponent(typeof(Rigidbody))]
    public class Joint : Component
    {
        Rigidbody connectedBodyValue;
        Vector3 anchorValue;
        Vector3 connectedAnchorValue;
        Vector3 axisValue = Vector3.right;
        bool autoConfigureValue = true;
        float breakForceValue = float.PositiveInfinity;
        float breakTorqueValue = float.PositiveInfinity;
        bool enableCollisionValue;
        [NonSerialized] internal JointState js = new JointState();

        void Awake() => PhysicsWorld.Register(this);

        public Rigidbody connectedBody { get => connectedBodyValue; set { connectedBodyValue = value; Changed(true); } }
        public Vector3 anchor { get => anchorValue; set { anchorValue = value; Changed(false); } }
        public Vector3 connectedAnchor { get => connectedAnchorValue; set { connectedAnchorValue = value; Changed(false); } }
        public Vector3 axis { get => axisValue; set { axisValue = value; Changed(false); } }
        public bool autoConfigureConnectedAnchor { get => autoConfigureValue; set { autoConfigureValue = value; Changed(false); } }
        public float breakForce { get => breakForceValue; set => breakForceValue = value; }
        public float breakTorque { get => breakTorqueValue; set => breakTorqueValue = value; }
        public bool enableCollision { get => enableCollisionValue; set => enableCollisionValue = value; }

        internal void Changed(bool resetReference)
        {
            js.dirty = true;
            if (resetReference) js.hasReference = false;
        }

        internal void SetAutoConnectedAnchor(Vector3 value) => connectedAnchorValue = value;

        /// <summary>The joint frame (x = axis, y = secondary axis) in the body's space.</summary>
        internal virtual Quaternion Frame()
        {
            Vector3 x = axisValue.sqrMagnitude > 1e-12f ? axisValue.normalized : Vector3.right;
            Vector3 y = Mathf.Abs(Vector3.Dot(x, Vector3.up)) < 0.999f ? Vector3.up : Vector3.forward;
            return FrameOf(x, y);
        }

        internal static Quaternion FrameOf(Vector3 x, Vector3 y)
        {
            y = (y - x * Vector3.Dot(x, y)).normalized;
            Vector3 z = Vector3.Cross(x, y);
            return Quaternion.LookRotation(z, y);
        }

        internal virtual void Build(JointBuilder b)
        {
            b.BallSocket();
            b.Fixed();
        }

        /// <summary>Velocity changes of drives and springs before the step.</summary>
        internal virtual void Drive(JointBuilder b, float dt) { }
    }

    /// <summary>
    /// Unlike Unity's HingeJoint, which also offers limits and a motor, this one has only the
    /// spring, and Build always makes the hinge free over the full range of angles.
    /// </summary>
    public class HingeJoint : Joint
    {
        public bool useSpring { get; set; }
        public JointSpring spring { get; set; }

        /// <summary>The hinge angle in degrees from the pose where the joint was made.</summary>
        public float angle => PhysicsWorld.JointAngles(this).x;
        public float velocity => PhysicsWorld.JointAngularVelocity(this).x * Mathf.Rad2Deg;

        internal override void Build(JointBuilder b)
        {
            b.BallSocket();
            b.Hinge(float.NegativeInfinity, float.PositiveInfinity);
        }

        internal override void Drive(JointBuilder b, float dt)
        {
            if (!useSpring) return;
            JointSpring s = spring;
            b.Spring(0, (s.targetPosition - angle) * Mathf.Deg2Rad, 0f, s.spring, s.damper, float.PositiveInfinity, dt, false);
        }
    }

    public class ConfigurableJoint : Joint
    {
        /// <summary>
        /// Unity exposes this as the public secondaryAxis property, but here nothing sets it, so it
        /// stays Vector3.up and Frame falls back to another axis only when it lines up with axis.
        /// </summary>
        Vector3 secondaryAxisValue = Vector3.up;
        ConfigurableJointMotion xMotionValue = ConfigurableJointMotion.Free, yMotionValue = ConfigurableJointMotion.Free, zMotionValue = ConfigurableJointMotion.Free;
        ConfigurableJointMotion angularXMotionValue = ConfigurableJointMotion.Free, angularYMotionValue = ConfigurableJointMotion.Free, angularZMotionValue = ConfigurableJointMotion.Free;
        SoftJointLimit linearLimitValue, lowAngularXLimitValue, highAngularXLimitValue, angularYLimitValue, angularZLimitValue;
        bool configuredInWorldSpaceValue;

        public ConfigurableJointMotion xMotion { get => xMotionValue; set { xMotionValue = value; Changed(false); } }
        public ConfigurableJointMotion yMotion { get => yMotionValue; set { yMotionValue = value; Changed(false); } }
        public ConfigurableJointMotion zMotion { get => zMotionValue; set { zMotionValue = value; Changed(false); } }
        public ConfigurableJointMotion angularXMotion { get => angularXMotionValue; set { angularXMotionValue = value; Changed(false); } }
        public ConfigurableJointMotion angularYMotion { get => angularYMotionValue; set { angularYMotionValue = value; Changed(false); } }
        public ConfigurableJointMotion angularZMotion { get => angularZMotionValue; set { angularZMotionValue = value; Changed(false); } }
        public SoftJointLimit linearLimit { get => linearLimitValue; set { linearLimitValue = value; Changed(false); } }
        public SoftJointLimit lowAngularXLimit { get => lowAngularXLimitValue; set { lowAngularXLimitValue = value; Changed(false); } }
        public SoftJointLimit highAngularXLimit { get => highAngularXLimitValue; set { highAngularXLimitValue = value; Changed(false); } }
        public SoftJointLimit angularYLimit { get => angularYLimitValue; set { angularYLimitValue = value; Changed(false); } }
        public SoftJointLimit angularZLimit { get => angularZLimitValue; set { angularZLimitValue = value; Changed(false); } }
        public bool configuredInWorldSpace { get => configuredInWorldSpaceValue; set { configuredInWorldSpaceValue = value; Changed(false); } }

        public JointDrive angularXDrive { get; set; } = DefaultDrive;
        public JointDrive angularYZDrive { get; set; } = DefaultDrive;
        public JointDrive slerpDrive { get; set; } = DefaultDrive;
        public RotationDriveMode rotationDriveMode { get; set; }
        public Quaternion targetRotation { get; set; } = Quaternion.identity;
        public Vector3 targetAngularVelocity { get; set; }
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = 0.1f;
        public float projectionAngle { get; set; } = 180f;

        static JointDrive DefaultDrive => new JointDrive { maximumForce = float.MaxValue };

        internal override Quaternion Frame()
        {
            Vector3 x = axis.sqrMagnitude > 1e-12f ? axis.normalized : Vector3.right;
            Vector3 y = secondaryAxisValue;
            if (y.sqrMagnitude < 1e-12f || Mathf.Abs(Vector3.Dot(x, y.normalized)) > 0.999f)
                y = Mathf.Abs(Vector3.Dot(x, Vector3.up)) < 0.999f ? Vector3.up : Vector3.forward;
            return FrameOf(x, y.normalized);
        }

        internal bool WorldFrame => configuredInWorldSpaceValue;

        /// <summary>
        /// Projection, before the step: with the linear axes locked, a body whose anchor strays from the connected
        /// anchor by more than projectionDistance is moved back onto it; with PositionAndRotation and the angular axes
        /// locked too, a body turned from its joint pose by more than projectionAngle is turned back. Poses only, as
        /// the engine's projection, so a connected body set somewhere else brings its locked parts along.
        /// </summary>
        internal void Project()
        {
            Rigidbody rb = js.body, other = js.connected;
            if (projectionMode == JointProjectionMode.None || !js.built || !js.hasReference || rb == null || rb.jb == null || rb.isKinematic) return;
            if (xMotionValue != ConfigurableJointMotion.Locked || yMotionValue != ConfigurableJointMotion.Locked || zMotionValue != ConfigurableJointMotion.Locked) return;
            bool moved = false;
            if (projectionMode == JointProjectionMode.PositionAndRotation && angularXMotionValue == ConfigurableJointMotion.Locked
                && angularYMotionValue == ConfigurableJointMotion.Locked && angularZMotionValue == ConfigurableJointMotion.Locked)
            {
                Quaternion target = (other != null ? other.rot : Quaternion.identity) * js.reference;
                if (Quaternion.Angle(rb.rot, target) > projectionAngle) { rb.rot = target; moved = true; }
            }
            Vector3 connectedAnchorWorld = other != null ? other.pos + other.rot * Vector3.Scale(other.transform.lossyScale, connectedAnchor) : connectedAnchor;
            Vector3 error = connectedAnchorWorld - (rb.pos + rb.rot * Vector3.Scale(transform.lossyScale, anchor));
            if (error.magnitude > projectionDistance) { rb.pos += error; moved = true; }
            if (moved) PhysicsWorld.PushPose(rb);
        }

        internal override void Build(JointBuilder b)
        {
            var linear = new[] { xMotionValue, yMotionValue, zMotionValue };
            int locked = 0, limited = 0, freeAxis = -1, lockedAxis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (linear[i] == ConfigurableJointMotion.Locked) { locked++; lockedAxis = i; }
                else { freeAxis = i; if (linear[i] == ConfigurableJointMotion.Limited) limited++; }
            }
            float reach = Mathf.Max(0f, linearLimitValue.limit);
            if (locked == 3) b.BallSocket();
            else if (locked == 2) b.PointOnLine(freeAxis, limited > 0 ? reach : float.PositiveInfinity);
            else if (locked == 1) { b.PointOnPlane(lockedAxis); if (limited > 0) b.Distance(reach); }
            else if (limited > 0) b.Distance(reach);

            ConfigurableJointMotion ax = angularXMotionValue, ay = angularYMotionValue, az = angularZMotionValue;
            bool xLocked = ax == ConfigurableJointMotion.Locked, yLocked = ay == ConfigurableJointMotion.Locked, zLocked = az == ConfigurableJointMotion.Locked;
            float low = ax == ConfigurableJointMotion.Limited ? lowAngularXLimitValue.limit : float.NegativeInfinity;
            float high = ax == ConfigurableJointMotion.Limited ? highAngularXLimitValue.limit : float.PositiveInfinity;
            if (xLocked && yLocked && zLocked) b.Fixed();
            else if (yLocked && zLocked) b.Hinge(low, high);
            else
            {
                if (xLocked) b.Twist(0f, 0f);
                else if (ax == ConfigurableJointMotion.Limited) b.Twist(low, high);
                bool yLimited = ay == ConfigurableJointMotion.Limited, zLimited = az == ConfigurableJointMotion.Limited;
                if (yLimited || zLimited || yLocked || zLocked)
                {
                    // Unity limits the two swing axes separately, but here the larger of the two
                    // becomes one cone. So locking or limiting only one of them while the other is
                    // Free gives 180, adds no cone, and leaves that axis unconstrained.
                    float cone = Mathf.Max(yLocked ? 0f : yLimited ? angularYLimitValue.limit : 180f, zLocked ? 0f : zLimited ? angularZLimitValue.limit : 180f);
                    if (cone < 179f) b.Cone(cone);
                }
            }
        }

        internal override void Drive(JointBuilder b, float dt)
        {
            Vector3 error = b.RotationError(targetRotation);
            Vector3 speed = targetAngularVelocity;
            for (int i = 0; i < 3; i++)
            {
                if ((i == 0 ? angularXMotionValue : i == 1 ? angularYMotionValue : angularZMotionValue) == ConfigurableJointMotion.Locked) continue;
                JointDrive d = rotationDriveMode == RotationDriveMode.Slerp ? slerpDrive : i == 0 ? angularXDrive : angularYZDrive;
                if (d.positionSpring <= 0f && d.positionDamper <= 0f) continue;
                b.Spring(i, error[i], speed[i], d.positionSpring, d.positionDamper, d.maximumForce, dt, d.useAcceleration);
            }
        }
    }

    /// <summary>Makes a joint's Jitter2 constraints and applies its drives, with the joint's frames and anchors.</summary>
    internal sealed class JointBuilder
    {
        const float HingeSign = 1f;
        const float AngularSoftness = 1e-5f;
        Joint joint;
        Rigidbody body, connected;
        JRigidBody b1, b2;
        internal Quaternion frame = Quaternion.identity;

        public JointBuilder(Joint joint, Rigidbody body, Rigidbody connected) => Set(joint, body, connected);

        internal JointBuilder() { }

        /// <summary>Points the builder at a joint (the step drives every joint with one builder).</summary>
        internal JointBuilder Set(Joint joint, Rigidbody body, Rigidbody connected)
        {
            this.joint = joint;
            this.body = body;
            this.connected = connected;
            b2 = body.jb;
            b1 = connected != null ? connected.jb : PhysicsWorld.World.NullBody;
            frame = Quaternion.identity;
            return this;
        }

        public Quaternion ConnectedRotation => connected != null ? connected.rotation : Quaternion.identity;

        Vector3 AnchorWorld => body.transform.TransformPoint(joint.anchor);
        Vector3 ConnectedAnchorWorld => connected != null ? connected.transform.TransformPoint(joint.connectedAnchor) : joint.connectedAnchor;

        Vector3 Axis(int i, Quaternion bodyRotation)
        {
            Vector3 unit = i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
            return bodyRotation * (frame * unit);
        }

        T Add<T>(bool angular) where T : Constraint, new()
        {
            T c = PhysicsWorld.World.CreateConstraint<T>(b1, b2);
            joint.js.constraints.Add(c);
            if (angular) joint.js.angular ??= c; else joint.js.linear ??= c;
            return c;
        }

        /// <summary>Runs an angular constraint's set-up with the body turned to the joint's reference pose.</summary>
        void AtReference(Action<Quaternion> init)
        {
            Quaternion reference = ConnectedRotation * joint.js.reference;
            Quaternion current = body.rotation;
            bool turn = Quaternion.Angle(reference, current) > 0.01f;
            if (turn) b2.Orientation = PhysicsWorld.ToJ(reference);
            try { init(reference); }
            finally { if (turn) b2.Orientation = PhysicsWorld.ToJ(current); }
        }

        public void BallSocket()
        {
            var c = Add<BallSocket>(false);
            c.Initialize(PhysicsWorld.ToJ(AnchorWorld));
            c.Anchor1 = PhysicsWorld.ToJ(ConnectedAnchorWorld);
            c.Anchor2 = PhysicsWorld.ToJ(AnchorWorld);
        }

        public void Fixed() => AtReference(_ =>
        {
            var c = Add<FixedAngle>(true);
            c.Initialize();
            c.Softness = AngularSoftness;
        });

        public void Hinge(float lowDegrees, float highDegrees)
        {
            AtReference(r =>
            {
                AngularLimit limit = float.IsInfinity(lowDegrees) || float.IsInfinity(highDegrees)
                    ? AngularLimit.Full
                    : HingeSign > 0f ? AngularLimit.FromDegree(lowDegrees, highDegrees) : AngularLimit.FromDegree(-highDegrees, -lowDegrees);
                var c = Add<HingeAngle>(true);
                c.Initialize(PhysicsWorld.ToJ(Axis(0, r)), limit);
                c.Softness = AngularSoftness;
                c.LimitSoftness = AngularSoftness;
                c.LimitBias = 0.2f;
            });
        }

        public void Twist(float lowDegrees, float highDegrees)
        {
            AtReference(r =>
            {
                JVector axis = PhysicsWorld.ToJ(Axis(0, r));
                var c = Add<TwistAngle>(true);
                if (lowDegrees == 0f && highDegrees == 0f) c.Initialize(axis, axis);
                else c.Initialize(axis, axis, HingeSign > 0f ? AngularLimit.FromDegree(lowDegrees, highDegrees) : AngularLimit.FromDegree(-highDegrees, -lowDegrees));
                c.Softness = AngularSoftness;
            });
        }

        public void Cone(float degrees)
        {
            AtReference(r =>
            {
                var c = Add<ConeLimit>(true);
                c.Initialize(PhysicsWorld.ToJ(Axis(0, r)), AngularLimit.FromDegree(0f, Mathf.Clamp(degrees, 0.5f, 179f)));
                c.Softness = AngularSoftness;
            });
        }

        public void PointOnLine(int axis, float reach)
        {
            var c = Add<PointOnLine>(false);
            LinearLimit limit = float.IsInfinity(reach) ? LinearLimit.Full : new LinearLimit(-reach, reach);
            c.Initialize(PhysicsWorld.ToJ(Axis(axis, body.rotation)), PhysicsWorld.ToJ(ConnectedAnchorWorld), PhysicsWorld.ToJ(AnchorWorld), limit);
        }

        public void PointOnPlane(int axis)
        {
            var c = Add<PointOnPlane>(false);
            c.Initialize(PhysicsWorld.ToJ(Axis(axis, body.rotation)), PhysicsWorld.ToJ(ConnectedAnchorWorld), PhysicsWorld.ToJ(AnchorWorld));
        }

        public void Distance(float reach)
        {
            var c = Add<DistanceLimit>(false);
            float d0 = (ConnectedAnchorWorld - AnchorWorld).magnitude;
            c.Initialize(PhysicsWorld.ToJ(ConnectedAnchorWorld), PhysicsWorld.ToJ(AnchorWorld), new LinearLimit(-d0, Mathf.Max(0f, reach - d0)));
        }

        /// <summary>Rotation vector (radians, joint axes) that turns the body from its pose to the target relative to the reference.</summary>
        public Vector3 RotationError(Quaternion target)
        {
            Quaternion relative = Quaternion.Inverse(ConnectedRotation) * body.rotation;
            Quaternion delta = Quaternion.Inverse(joint.js.reference) * relative;
            Quaternion inJoint = Quaternion.Inverse(frame) * delta * frame;
            Quaternion e = Quaternion.Inverse(inJoint) * target;
            if (e.w < 0f) e = new Quaternion(-e.x, -e.y, -e.z, -e.w);
            var v = new Vector3(e.x, e.y, e.z);
            float s = v.magnitude;
            if (s < 1e-9f) return Vector3.zero;
            float angle = 2f * Mathf.Atan2(s, e.w);
            return v / s * angle;
        }

        public Vector3 RelativeAngularVelocityInFrame()
        {
            Vector3 w = body.angularVelocity - (connected != null ? connected.angularVelocity : Vector3.zero);
            return Quaternion.Inverse(body.rotation * frame) * w;
        }

        /// <summary>Implicit spring-damper about joint axis i: turns the bodies toward the error, with the torque capped.</summary>
        public void Spring(int axisIndex, float error, float targetSpeed, float spring, float damper, float maximumTorque, float dt, bool useAcceleration)
        {
            Vector3 u = Axis(axisIndex, body.rotation);
            float inverse = Vector3.Dot(u, body.WorldInverseInertia(u)) + (connected != null ? Vector3.Dot(u, connected.WorldInverseInertia(u)) : 0f);
            if (!(inverse > 0f)) return;
            float effective = 1f / inverse;
            if (useAcceleration) { spring *= effective; damper *= effective; }
            Vector3 relative = body.angularVelocity - (connected != null ? connected.angularVelocity : Vector3.zero);
            float w = Vector3.Dot(relative, u);
            float dw = dt * (spring * (error - dt * w) + damper * (targetSpeed - w)) / (effective + dt * (spring * dt + damper));
            float torque = dw * effective / dt;
            if (Mathf.Abs(torque) > maximumTorque) torque = Mathf.Sign(torque) * maximumTorque;
            Vector3 angular = u * (torque * dt);
            Push(body, body.WorldInverseInertia(angular));
            if (connected != null) Push(connected, -connected.WorldInverseInertia(angular));
            joint.js.torque += u * torque;
        }

        static void Push(Rigidbody rb, Vector3 dw)
        {
            if (rb.jb == null || rb.isKinematic || dw.sqrMagnitude == 0f) return;
            rb.jb.AngularVelocity = PhysicsWorld.ToJ(PhysicsWorld.ToV(rb.jb.AngularVelocity) + dw);
            if (!rb.jb.IsActive) rb.jb.SetActivationState(true);
        }
    }
}
