// Stand-in for the engine's physics scene: the Jitter2 world behind Rigidbody, Collider and Joint. Before each
// step it takes the transforms' poses and the colliders' changes, projects strayed jointed bodies, applies the deferred
// forces and the joint drives; after it pushes overlapping bodies apart, writes the poses back and sends the collision
// and trigger messages.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Jitter2;
using Jitter2.Collision;
using Jitter2.Collision.Shapes;
using Jitter2.Dynamics;
using Jitter2.Dynamics.Constraints;
using Jitter2.LinearMath;
using JRigidBody = Jitter2.Dynamics.RigidBody;

namespace UnityEngine
{
    internal static class PhysicsWorld
    {
        static World world;
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Joint> joints = new List<Joint>();
        static readonly Dictionary<ulong, Collider> owners = new Dictionary<ulong, Collider>();
        static readonly HashSet<(int, int)> ignoredColliders = new HashSet<(int, int)>();
        static readonly HashSet<(int, int)> jointPairs = new HashSet<(int, int)>();
        internal static readonly uint[] layerIgnore = new uint[32];
        static readonly Dictionary<ArbiterKey, Vector3[]> impulses = new Dictionary<ArbiterKey, Vector3[]>();
        // The contacts that pushed in a substep of this step: a fast hit can part again before the step ends.
        static readonly Dictionary<ArbiterKey, ContactData> stepContacts = new Dictionary<ArbiterKey, ContactData>();
        static Dictionary<(Collider, Collider), ContactPair> contactPairs = new Dictionary<(Collider, Collider), ContactPair>();
        static HashSet<(Collider, Collider)> triggerPairs = new HashSet<(Collider, Collider)>();
        static readonly CollisionFilter filter = new CollisionFilter();
        static readonly List<Rigidbody> forced = new List<Rigidbody>();
        // Reused by every step, so a step with nothing new allocates nothing.
        static readonly List<Rigidbody> bodiesCopy = new List<Rigidbody>(), writtenBodies = new List<Rigidbody>();
        static readonly List<Joint> jointsCopy = new List<Joint>(), syncedJoints = new List<Joint>();
        static readonly List<Vector3[]> impulseSums = new List<Vector3[]>();
        static readonly JointBuilder driveBuilder = new JointBuilder();
        static int order;
        static float substepDt = 0.01f;
        static int stepIndex;
        const int Substeps = 2;

        [ModuleInitializer]
        internal static void Init()
        {
            Engine.physicsStep += OnPhysicsStep;
            Engine.onReset += Reset;
            Engine.componentDestroyed += Destroyed;
            GameObject.primitiveBuilder += Primitives.Build;
        }

        internal static World World
        {
            get
            {
                if (world != null) return world;
                world = new World();
                world.SubstepCount = Substeps;
                world.NarrowPhaseFilter = filter;
                world.AllowDeactivation = true;
                world.Gravity = ToJ(Physics.gravity);
                world.PreSubStep += ApplyMaterials;
                world.PostSubStep += AccumulateImpulses;
                return world;
            }
        }

        static void OnPhysicsStep(float dt)
        {
            if (Physics.simulationMode == SimulationMode.FixedUpdate) Step(dt);
        }

        static void Reset()
        {
            world?.Dispose();
            world = null;
            bodies.Clear();
            colliders.Clear();
            joints.Clear();
            owners.Clear();
            ignoredColliders.Clear();
            jointPairs.Clear();
            Array.Clear(layerIgnore, 0, layerIgnore.Length);
            impulses.Clear();
            stepContacts.Clear();
            contactPairs.Clear();
            triggerPairs.Clear();
            forced.Clear();
            stepIndex = 0;
            QueryIndex.stepCount = 0;
            QueryIndex.MarkDirty();
            Physics.ResetSettings();
        }

        // ---------------------------------------------------------------- conversions

        internal static JVector ToJ(Vector3 v) => new JVector(v.x, v.y, v.z);
        internal static Vector3 ToV(JVector v) => new Vector3(v.X, v.Y, v.Z);
        internal static JQuaternion ToJ(Quaternion q) => new JQuaternion(q.x, q.y, q.z, q.w);
        internal static Quaternion ToQ(JQuaternion q) => Quaternion.Normalize(new Quaternion(q.X, q.Y, q.Z, q.W));

        static JMatrix ToMatrix(Quaternion q) => JMatrix.CreateFromQuaternion(ToJ(q));

        // ---------------------------------------------------------------- registration

        internal static void Register(Collider c)
        {
            if (c.state.registered || c.owner == null || c.owner.isAsset) return;
            c.state.registered = true;
            c.state.order = order++;
            c.state.dirty = true;
            colliders.Add(c);
            QueryIndex.MarkDirty();
        }

        internal static void Register(Rigidbody rb)
        {
            if (rb.registered || rb.owner == null || rb.owner.isAsset) return;
            rb.registered = true;
            rb.order = order++;
            Transform t = rb.transform;
            rb.pos = t.position;
            rb.rot = t.rotation;
            rb.writtenVersion = t.version;
            bodies.Add(rb);
            if (rb.owner.activeInHierarchy) CreateBody(rb);
            foreach (Collider c in rb.GetComponentsInChildren<Collider>(true)) c.state.dirty = true;
        }

        internal static void Register(Joint j)
        {
            if (joints.Contains(j) || j.owner == null || j.owner.isAsset) return;
            joints.Add(j);
        }

        static void Destroyed(Component c)
        {
            switch (c)
            {
                case Collider col when col.state.registered:
                    RemoveCollider(col);
                    col.state.registered = false;
                    colliders.Remove(col);
                    QueryIndex.MarkDirty();
                    break;
                case Rigidbody rb when rb.registered:
                    RemoveBody(rb);
                    rb.registered = false;
                    bodies.Remove(rb);
                    break;
                case Joint j:
                    RemoveConstraints(j);
                    joints.Remove(j);
                    break;
            }
        }

        static void CreateBody(Rigidbody rb)
        {
            JRigidBody jb = World.CreateRigidBody();
            jb.Tag = rb;
            jb.Damping = (0f, 0f);
            jb.AffectedByGravity = rb.useGravity;
            jb.EnableCcd = rb.collisionDetectionMode != CollisionDetectionMode.Discrete;
            rb.jb = jb;
            jb.MotionType = rb.isKinematic ? MotionType.Kinematic : MotionType.Dynamic;
            ApplyMotionAxes(rb);
            ApplySleep(rb);
            ApplyMass(rb);
            jb.Orientation = ToJ(rb.rot);
            jb.Position = ToJ(rb.pos + rb.rot * rb.centerOfMass);
            if (!rb.isKinematic)
            {
                jb.Velocity = ToJ(rb.vel);
                jb.AngularVelocity = ToJ(rb.angVel);
            }
            rb.shapesDirty = true;
        }

        static void RemoveBody(Rigidbody rb)
        {
            if (rb.jb == null) return;
            if (!rb.isKinematic)
            {
                rb.vel = ToV(rb.jb.Velocity);
                rb.angVel = ToV(rb.jb.AngularVelocity);
            }
            foreach (Joint j in joints)
                if (j.js.body == rb || j.js.connected == rb) RemoveConstraints(j);
            foreach (Collider c in rb.colliders)
            {
                foreach (RigidBodyShape s in c.state.shapes) owners.Remove(s.ShapeId);
                c.state.shapes.Clear();
                c.state.inWorld = false;
                c.state.body = null;
                c.state.dirty = true;
            }
            rb.colliders.Clear();
            World.Remove(rb.jb);
            rb.jb = null;
        }

        static void RemoveCollider(Collider c)
        {
            ColliderState st = c.state;
            if (!st.inWorld) return;
            if (st.body != null)
            {
                st.body.colliders.Remove(c);
                st.body.shapesDirty = true;
                if (st.body.jb != null && st.shapes.Count > 0) st.body.jb.RemoveShapes(st.shapes, MassInertiaUpdateMode.Preserve);
            }
            if (st.staticBody != null) World.Remove(st.staticBody);
            foreach (RigidBodyShape s in st.shapes) owners.Remove(s.ShapeId);
            st.shapes.Clear();
            st.staticBody = null;
            st.body = null;
            st.inWorld = false;
        }

        // ---------------------------------------------------------------- body settings

        internal static void PushPose(Rigidbody rb)
        {
            if (rb.jb == null) return;
            rb.jb.Orientation = ToJ(rb.rot);
            rb.jb.Position = ToJ(rb.pos + rb.rot * rb.centerOfMass);
        }

        internal static void MotionChanged(Rigidbody rb)
        {
            if (rb.jb == null) return;
            rb.jb.MotionType = rb.isKinematic ? MotionType.Kinematic : MotionType.Dynamic;
            if (rb.isKinematic)
            {
                rb.jb.Velocity = JVector.Zero;
                rb.jb.AngularVelocity = JVector.Zero;
            }
            ApplyMass(rb);
            rb.shapesDirty = true;
        }

        internal static void ApplyMotionAxes(Rigidbody rb)
        {
            if (rb.jb == null) return;
            RigidbodyConstraints c = rb.constraints;
            MotionAxes axes = MotionAxes.All;
            if ((c & RigidbodyConstraints.FreezePositionX) != 0) axes &= ~MotionAxes.LinearX;
            if ((c & RigidbodyConstraints.FreezePositionY) != 0) axes &= ~MotionAxes.LinearY;
            if ((c & RigidbodyConstraints.FreezePositionZ) != 0) axes &= ~MotionAxes.LinearZ;
            if ((c & RigidbodyConstraints.FreezeRotationX) != 0) axes &= ~MotionAxes.AngularX;
            if ((c & RigidbodyConstraints.FreezeRotationY) != 0) axes &= ~MotionAxes.AngularY;
            if ((c & RigidbodyConstraints.FreezeRotationZ) != 0) axes &= ~MotionAxes.AngularZ;
            rb.jb.AllowedMotion = axes;
        }

        internal static void ApplySleep(Rigidbody rb)
        {
            if (rb.jb == null) return;
            // Unity's sleepThreshold is a mass-normalized kinetic energy. Here it becomes one
            // speed through E = v²/2, so the default 0.005 gives v = 0.1. That speed is then used
            // as both the angular and the linear threshold, rather than compared with the body's
            // combined energy.
            float v = Mathf.Sqrt(2f * rb.sleepThreshold);
            rb.jb.DeactivationThreshold = (v, v);
        }

        /// <summary>Hands mass and inertia (about the centre of mass, in the body's frame) to the Jitter body.</summary>
        internal static void ApplyMass(Rigidbody rb)
        {
            if (rb.jb == null) return;
            Vector3 d = rb.inertiaTensor;
            d = new Vector3(Mathf.Max(d.x, 1e-7f), Mathf.Max(d.y, 1e-7f), Mathf.Max(d.z, 1e-7f));
            Quaternion r = rb.inertiaTensorRotation;
            Vector3 ex = r * Vector3.right, ey = r * Vector3.up, ez = r * Vector3.forward;
            float Entry(int i, int j) => d.x * ex[i] * ex[j] + d.y * ey[i] * ey[j] + d.z * ez[i] * ez[j];
            var inertia = new JSymmetricMatrix(Entry(0, 0), Entry(0, 1), Entry(0, 2), Entry(1, 1), Entry(1, 2), Entry(2, 2));
            rb.jb.SetMassInertia(in inertia, rb.mass);
        }

        /// <summary>The centre of mass or the automatic inertia changed: the shapes move around the new centre.</summary>
        internal static void MassChanged(Rigidbody rb)
        {
            if (rb.jb == null) return;
            RebuildShapes(rb);
        }

        // ---------------------------------------------------------------- sync of transforms and colliders

        /// <summary>Brings the world up to date with the components: bodies made or removed, transforms moved, colliders changed, joints.</summary>
        internal static void Sync()
        {
            World w = World;
            QueryIndex.MarkDirty();
            bodiesCopy.Clear();
            bodiesCopy.AddRange(bodies);
            foreach (Rigidbody rb in bodiesCopy)
            {
                bool active = !rb.destroyed && rb.owner != null && rb.owner.activeInHierarchy;
                if (active && rb.jb == null) CreateBody(rb);
                else if (!active && rb.jb != null) RemoveBody(rb);
                if (rb.jb != null) rb.SyncPose();
            }
            foreach (Collider c in colliders)
            {
                ColliderState st = c.state;
                bool want = !c.destroyed && c.enabled && c.owner != null && c.owner.activeInHierarchy && !(c is WheelCollider);
                if (!want)
                {
                    if (st.inWorld) RemoveCollider(c);
                    continue;
                }
                int version = c.transform.version;
                if (st.inWorld && !st.dirty && version == st.poseVersion && (st.body == null || st.body.jb != null)) continue;
                Rigidbody body = FindBody(c);
                if (!st.inWorld || st.body != body || st.dirty)
                {
                    if (st.inWorld) RemoveCollider(c);
                    Attach(c, body);
                    continue;
                }
                st.poseVersion = version;
                if (body != null)
                {
                    if (!SameMatrix(LocalToBody(c, body), st.local)) body.shapesDirty = true;
                }
                else
                {
                    Transform t = c.transform;
                    if (st.staticBody != null && t.lossyScale.Equals(st.staticScale))
                    {
                        st.staticBody.Orientation = ToJ(t.rotation);
                        st.staticBody.Position = ToJ(t.position);
                    }
                    else
                    {
                        RemoveCollider(c);
                        Attach(c, null);
                    }
                }
            }
            foreach (Rigidbody rb in bodies)
                if (rb.jb != null && rb.shapesDirty) RebuildShapes(rb);
            SyncJoints();
        }

        static Rigidbody FindBody(Collider c)
        {
            for (Transform t = c.transform; t != null; t = t.parent)
            {
                Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                if (rb != null) return rb.jb != null ? rb : null;
            }
            return null;
        }

        static Matrix4x4 LocalToBody(Collider c, Rigidbody body)
        {
            Matrix4x4 bodyFrame = Matrix4x4.TRS(body.pos, body.rot, Vector3.one);
            return bodyFrame.inverse * c.transform.localToWorldMatrix;
        }

        static bool SameMatrix(Matrix4x4 a, Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++)
                if (Mathf.Abs(a[i] - b[i]) > 1e-5f) return false;
            return true;
        }

        static void Attach(Collider c, Rigidbody body)
        {
            ColliderState st = c.state;
            st.dirty = false;
            st.inWorld = true;
            st.body = body;
            st.poseVersion = c.transform.version;
            if (body != null)
            {
                body.colliders.Add(c);
                body.shapesDirty = true;
                return;
            }
            Transform t = c.transform;
            var p = new Prim();
            Matrix4x4 frame = Matrix4x4.TRS(t.position, t.rotation, Vector3.one);
            c.Describe(p, frame.inverse * t.localToWorldMatrix);
            st.staticScale = t.lossyScale;
            if (p.kind == PrimKind.None) return;
            p.ComputeBounds();
            JRigidBody sb = World.CreateRigidBody();
            sb.Tag = c;
            sb.MotionType = MotionType.Static;
            sb.Orientation = ToJ(t.rotation);
            sb.Position = ToJ(t.position);
            st.staticBody = sb;
            MakeShapes(p, Vector3.zero, true, st.shapes);
            foreach (RigidBodyShape s in st.shapes) owners[s.ShapeId] = c;
            if (st.shapes.Count > 0) sb.AddShapes(st.shapes, MassInertiaUpdateMode.Preserve);
        }

        /// <summary>Rebuilds a body's compound shape from its colliders, with the centre of mass and inertia.</summary>
        static void RebuildShapes(Rigidbody rb)
        {
            rb.shapesDirty = false;
            JRigidBody jb = rb.jb;
            var old = new List<RigidBodyShape>();
            foreach (Collider c in rb.colliders)
            {
                old.AddRange(c.state.shapes);
                foreach (RigidBodyShape s in c.state.shapes) owners.Remove(s.ShapeId);
                c.state.shapes.Clear();
            }
            if (old.Count > 0) jb.RemoveShapes(old, MassInertiaUpdateMode.Preserve);
            rb.colliders.Sort((x, y) => x.state.order.CompareTo(y.state.order));

            var prims = new List<(Collider c, Prim p)>();
            foreach (Collider c in rb.colliders)
            {
                Matrix4x4 local = LocalToBody(c, rb);
                c.state.local = local;
                c.state.poseVersion = c.transform.version;
                var p = new Prim();
                c.Describe(p, local);
                if (p.kind == PrimKind.None) continue;
                p.ComputeBounds();
                prims.Add((c, p));
            }

            ComputeMassProperties(prims, out Vector3 com, out Vector3 diag, out Quaternion frame);
            rb.SetComputedMass(com, diag, frame);
            Vector3 center = rb.centerOfMass;
            // Triangle shapes are made only for kinematic bodies. A non-convex mesh on a dynamic
            // body is built as a convex point cloud of its vertices here, whereas Unity does not
            // support a non-convex MeshCollider on a non-kinematic Rigidbody and logs an error.
            bool triangles = rb.isKinematic;
            var all = new List<RigidBodyShape>();
            foreach ((Collider c, Prim p) in prims)
            {
                MakeShapes(p, center, triangles, c.state.shapes);
                foreach (RigidBodyShape s in c.state.shapes) owners[s.ShapeId] = c;
                all.AddRange(c.state.shapes);
            }
            if (all.Count > 0) jb.AddShapes(all, MassInertiaUpdateMode.Preserve);
            ApplyMass(rb);
            jb.Position = ToJ(rb.pos + rb.rot * center);
        }

        static void MakeShapes(Prim p, Vector3 offset, bool allowTriangles, List<RigidBodyShape> result)
        {
            switch (p.kind)
            {
                case PrimKind.Box:
                {
                    var size = new JVector(Mathf.Max(p.half.x * 2f, 1e-4f), Mathf.Max(p.half.y * 2f, 1e-4f), Mathf.Max(p.half.z * 2f, 1e-4f));
                    JVector t = ToJ(p.center - offset);
                    JMatrix m = ToMatrix(p.rotation);
                    result.Add(new TransformedShape(new BoxShape(size), t, m));
                    break;
                }
                case PrimKind.Sphere:
                    result.Add(new TransformedShape(new SphereShape(Mathf.Max(p.radius, 1e-4f)), ToJ(p.center - offset)));
                    break;
                case PrimKind.Capsule:
                {
                    Vector3 axis = p.b - p.a;
                    float r = Mathf.Max(p.radius, 1e-4f);
                    Vector3 mid = (p.a + p.b) * 0.5f - offset;
                    if (axis.magnitude < 1e-5f) { result.Add(new TransformedShape(new SphereShape(r), ToJ(mid))); break; }
                    JVector t = ToJ(mid);
                    JMatrix m = ToMatrix(Quaternion.FromToRotation(Vector3.up, axis));
                    result.Add(new TransformedShape(new CapsuleShape(r, axis.magnitude), t, m));
                    break;
                }
                case PrimKind.Mesh:
                {
                    var verts = new JVector[p.verts.Length];
                    for (int i = 0; i < verts.Length; i++) verts[i] = ToJ(p.verts[i] - offset);
                    if (allowTriangles && !p.convex && p.tris.Length >= 3)
                    {
                        try
                        {
                            var mesh = new TriangleMesh(verts, p.tris, true);
                            result.AddRange(TriangleShape.CreateAllShapes(mesh));
                            break;
                        }
                        catch (Exception) { }
                    }
                    try { result.Add(new PointCloudShape(verts)); }
                    catch (Exception)
                    {
                        Vector3 size = Vector3.Max(p.max - p.min, new Vector3(0.01f, 0.01f, 0.01f));
                        result.Add(new TransformedShape(new BoxShape(ToJ(size)), ToJ((p.min + p.max) * 0.5f - offset)));
                    }
                    break;
                }
            }
        }

        /// <summary>Centre of mass and principal inertia per unit mass of the colliders' shapes, at uniform density.</summary>
        static void ComputeMassProperties(List<(Collider c, Prim p)> prims, out Vector3 com, out Vector3 diag, out Quaternion frame)
        {
            float total = 0f;
            Vector3 sum = Vector3.zero;
            var parts = new List<(float v, Vector3 c, double[,] i)>();
            foreach ((Collider c, Prim p) in prims)
            {
                if (c.isTrigger) continue;
                double[,] inertia = new double[3, 3];
                float v;
                Vector3 center;
                switch (p.kind)
                {
                    case PrimKind.Box:
                    {
                        Vector3 h = p.half;
                        v = 8f * h.x * h.y * h.z;
                        center = p.center;
                        Rotated(inertia, p.rotation, new Vector3(v / 3f * (h.y * h.y + h.z * h.z), v / 3f * (h.x * h.x + h.z * h.z), v / 3f * (h.x * h.x + h.y * h.y)));
                        break;
                    }
                    case PrimKind.Sphere:
                    {
                        float r = p.radius;
                        v = 4f / 3f * Mathf.PI * r * r * r;
                        center = p.center;
                        float i0 = 0.4f * v * r * r;
                        Rotated(inertia, Quaternion.identity, new Vector3(i0, i0, i0));
                        break;
                    }
                    case PrimKind.Capsule:
                    {
                        float r = p.radius, h = (p.b - p.a).magnitude;
                        float vc = Mathf.PI * r * r * h, vs = 4f / 3f * Mathf.PI * r * r * r;
                        v = vc + vs;
                        center = (p.a + p.b) * 0.5f;
                        float axial = vc * r * r * 0.5f + vs * 0.4f * r * r;
                        float perp = vc * (3f * r * r + h * h) / 12f + vs * (0.4f * r * r + h * h * 0.25f + 0.375f * h * r);
                        Quaternion q = h > 1e-6f ? Quaternion.FromToRotation(Vector3.up, p.b - p.a) : Quaternion.identity;
                        Rotated(inertia, q, new Vector3(perp, axial, perp));
                        break;
                    }
                    default:
                    {
                        // Meshes, and any other kind not handled above, count for mass and inertia
                        // as their bounding box. A mesh sphere of radius 1 thus counts as a 2×2×2
                        // box of volume 8, unlike PhysX, which uses the convex mesh's own volume
                        // and inertia.
                        Vector3 half = (p.max - p.min) * 0.5f;
                        half = Vector3.Max(half, new Vector3(1e-3f, 1e-3f, 1e-3f));
                        v = 8f * half.x * half.y * half.z;
                        center = (p.min + p.max) * 0.5f;
                        Rotated(inertia, Quaternion.identity, new Vector3(v / 3f * (half.y * half.y + half.z * half.z), v / 3f * (half.x * half.x + half.z * half.z), v / 3f * (half.x * half.x + half.y * half.y)));
                        break;
                    }
                }
                if (!(v > 0f)) continue;
                total += v;
                sum += center * v;
                parts.Add((v, center, inertia));
            }
            if (total <= 0f)
            {
                com = Vector3.zero;
                diag = Vector3.one;
                frame = Quaternion.identity;
                return;
            }
            com = sum / total;
            var I = new double[3, 3];
            foreach (var (v, c, inertia) in parts)
            {
                Vector3 d = c - com;
                float dd = d.sqrMagnitude;
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                        I[i, j] += inertia[i, j] + v * ((i == j ? dd : 0f) - d[i] * d[j]);
            }
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    I[i, j] /= total;
            Principal(I, out diag, out frame);
        }

        static void Rotated(double[,] target, Quaternion q, Vector3 d)
        {
            Vector3 ex = q * Vector3.right, ey = q * Vector3.up, ez = q * Vector3.forward;
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    target[i, j] = d.x * ex[i] * ex[j] + d.y * ey[i] * ey[j] + d.z * ez[i] * ez[j];
        }

        /// <summary>Principal moments and axes of a symmetric 3x3 tensor (Jacobi rotations).</summary>
        static void Principal(double[,] a, out Vector3 diag, out Quaternion frame)
        {
            var m = (double[,])a.Clone();
            var v = new double[3, 3] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } };
            for (int sweep = 0; sweep < 50; sweep++)
            {
                double off = Math.Abs(m[0, 1]) + Math.Abs(m[0, 2]) + Math.Abs(m[1, 2]);
                if (off < 1e-12 * (Math.Abs(m[0, 0]) + Math.Abs(m[1, 1]) + Math.Abs(m[2, 2]) + 1e-30)) break;
                for (int p = 0; p < 2; p++)
                    for (int q = p + 1; q < 3; q++)
                    {
                        if (Math.Abs(m[p, q]) < 1e-30) continue;
                        double theta = (m[q, q] - m[p, p]) / (2 * m[p, q]);
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1));
                        if (theta == 0) t = 1;
                        double c = 1 / Math.Sqrt(t * t + 1), s = t * c;
                        for (int k = 0; k < 3; k++)
                        {
                            double mkp = m[k, p], mkq = m[k, q];
                            m[k, p] = c * mkp - s * mkq;
                            m[k, q] = s * mkp + c * mkq;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double mpk = m[p, k], mqk = m[q, k];
                            m[p, k] = c * mpk - s * mqk;
                            m[q, k] = s * mpk + c * mqk;
                        }
                        for (int k = 0; k < 3; k++)
                        {
                            double vkp = v[k, p], vkq = v[k, q];
                            v[k, p] = c * vkp - s * vkq;
                            v[k, q] = s * vkp + c * vkq;
                        }
                    }
            }
            var cols = new Vector3[3];
            for (int k = 0; k < 3; k++) cols[k] = new Vector3((float)v[0, k], (float)v[1, k], (float)v[2, k]);
            // Keep the principal axes as close to the body's axes as possible (an axis-aligned box gives identity).
            var order = new int[3] { -1, -1, -1 };
            var used = new bool[3];
            for (int axis = 0; axis < 3; axis++)
            {
                int best = -1;
                float bestDot = -1f;
                for (int k = 0; k < 3; k++)
                {
                    if (used[k]) continue;
                    float d = Mathf.Abs(cols[k][axis]);
                    if (d > bestDot) { bestDot = d; best = k; }
                }
                used[best] = true;
                order[axis] = best;
            }
            Vector3 x = cols[order[0]], y = cols[order[1]], z = cols[order[2]];
            if (x[0] < 0f) x = -x;
            if (y[1] < 0f) y = -y;
            if (Vector3.Dot(Vector3.Cross(x, y), z) < 0f) z = -z;
            diag = new Vector3((float)m[order[0], order[0]], (float)m[order[1], order[1]], (float)m[order[2], order[2]]);
            bool aligned = Mathf.Abs(x.x) > 1f - 1e-6f && Mathf.Abs(y.y) > 1f - 1e-6f && Mathf.Abs(z.z) > 1f - 1e-6f;
            frame = aligned ? Quaternion.identity : Quaternion.LookRotation(z, y);
        }

        // ---------------------------------------------------------------- joints

        static void SyncJoints()
        {
            jointPairs.Clear();
            syncedJoints.Clear();
            syncedJoints.AddRange(joints);
            foreach (Joint j in syncedJoints)
            {
                JointState js = j.js;
                if (js.broken) continue;
                Rigidbody body = j.destroyed || j.owner == null || !j.owner.activeInHierarchy ? null : j.GetComponent<Rigidbody>();
                Rigidbody connected = j.connectedBody;
                bool connectedOk = connected == null || (connected.jb != null && !connected.destroyed);
                if (body == null || body.jb == null || !connectedOk || ReferenceEquals(body, connected))
                {
                    RemoveConstraints(j);
                    continue;
                }
                if (!j.enableCollision && connected != null) jointPairs.Add(Pair(body.order, connected.order));
                if (js.built && !js.dirty && js.body == body && js.connected == connected) continue;
                RemoveConstraints(j);
                js.body = body;
                js.connected = connected;
                js.dirty = false;
                var b = new JointBuilder(j, body, connected);
                if (!js.hasReference)
                {
                    js.reference = Quaternion.Inverse(b.ConnectedRotation) * body.rot;
                    js.hasReference = true;
                    js.frame = j is ConfigurableJoint cj && cj.WorldFrame ? Quaternion.Inverse(body.rot) * j.Frame() : j.Frame();
                    if (j.autoConfigureConnectedAnchor)
                    {
                        Vector3 anchorWorld = body.transform.TransformPoint(j.anchor);
                        j.SetAutoConnectedAnchor(connected != null ? connected.transform.InverseTransformPoint(anchorWorld) : anchorWorld);
                    }
                }
                b.frame = js.frame;
                try { j.Build(b); }
                catch (Exception e) { Debug.LogException(e, j); }
                js.built = true;
            }
        }

        internal static void RemoveConstraints(Joint j)
        {
            JointState js = j.js;
            if (world != null)
                foreach (Constraint c in js.constraints)
                    if (c.IsValid) world.Remove(c);
            js.constraints.Clear();
            js.linear = js.angular = null;
            js.body = js.connected = null;
            js.built = false;
            js.dirty = true;
        }

        internal static Vector3 JointAngles(Joint j)
        {
            Rigidbody body = j.GetComponent<Rigidbody>();
            if (body == null || !j.js.hasReference) return Vector3.zero;
            var b = new JointBuilder(j, body, j.connectedBody) { frame = j.js.frame };
            return -b.RotationError(Quaternion.identity) * Mathf.Rad2Deg;
        }

        internal static Vector3 JointAngularVelocity(Joint j)
        {
            Rigidbody body = j.GetComponent<Rigidbody>();
            if (body == null) return Vector3.zero;
            var b = new JointBuilder(j, body, j.connectedBody) { frame = j.js.frame };
            return b.RelativeAngularVelocityInFrame();
        }

        // ---------------------------------------------------------------- the step

        internal static void Step(float dt)
        {
            if (dt <= 0f) return;
            Sync();
            World w = World;
            substepDt = dt / Substeps;
            stepIndex++;
            w.Gravity = ToJ(Physics.gravity);
            w.SolverIterations = (Math.Max(1, Physics.defaultSolverIterations), Math.Max(0, Physics.defaultSolverVelocityIterations * 2));
            forced.Clear();
            foreach (Joint j in joints)
                if (j is ConfigurableJoint cj) cj.Project();

            foreach (Rigidbody rb in bodies)
            {
                JRigidBody jb = rb.jb;
                if (jb == null) continue;
                if (rb.isKinematic) PrepareKinematic(rb, dt);
                else PrepareDynamic(rb, dt);
                rb.stepVelocity = ToV(jb.Velocity);
                rb.stepAngularVelocity = ToV(jb.AngularVelocity);
                rb.stepCenter = ToV(jb.Position);
                rb.force = rb.torque = rb.impulse = rb.angularImpulse = Vector3.zero;
            }
            foreach (Joint j in joints)
            {
                if (j.js.body == null || !j.js.built) continue;
                j.js.torque = j.js.linearImpulse = j.js.angularImpulse = Vector3.zero;
                JointBuilder b = driveBuilder.Set(j, j.js.body, j.js.connected);
                b.frame = j.js.frame;
                j.Drive(b, dt);
            }

            foreach (Vector3[] sums in impulses.Values) impulseSums.Add(sums);
            impulses.Clear();
            stepContacts.Clear();
            w.Step(dt, false);
            Depenetrate(dt);

            List<Rigidbody> written = writtenBodies;
            written.Clear();
            foreach (Rigidbody rb in bodies)
            {
                JRigidBody jb = rb.jb;
                if (jb == null) continue;
                if (rb.isKinematic)
                {
                    if (rb.hasMove) rb.pos = rb.movePosition;
                    if (rb.hasMoveRotation) rb.rot = rb.moveRotation;
                    if (rb.hasMove || rb.hasMoveRotation)
                    {
                        PushPose(rb);
                        jb.Velocity = JVector.Zero;
                        jb.AngularVelocity = JVector.Zero;
                    }
                    else
                    {
                        rb.vel = Vector3.zero;
                        rb.angVel = Vector3.zero;
                    }
                    rb.hasMove = rb.hasMoveRotation = false;
                }
                else
                {
                    Quaternion r = ToQ(jb.Orientation);
                    rb.rot = r;
                    rb.pos = ToV(jb.Position) - r * rb.centerOfMass;
                    ClampVelocities(rb);
                }
                written.Add(rb);
            }
            written.Sort((a, b) => Depth(a.transform).CompareTo(Depth(b.transform)));
            foreach (Rigidbody rb in written)
            {
                Transform t = rb.transform;
                if (rb.isKinematic && t.position.Equals(rb.pos) && t.rotation.Equals(rb.rot)) continue;
                t.SetPositionAndRotation(rb.pos, rb.rot);
            }
            foreach (Rigidbody rb in written)
            {
                rb.writtenVersion = rb.transform.version;
                foreach (Collider c in rb.colliders) c.state.poseVersion = c.transform.version;
            }

            QueryIndex.stepCount++;
            CheckJointBreaks(dt);
            // Collision messages are sent before trigger messages here, the reverse of the order
            // in which Unity's execution order runs OnTrigger and OnCollision callbacks.
            SendContacts();
            SendTriggers();
        }

        static int Depth(Transform t)
        {
            int d = 0;
            for (Transform p = t.parent; p != null; p = p.parent) d++;
            return d;
        }

        static void PrepareKinematic(Rigidbody rb, float dt)
        {
            JRigidBody jb = rb.jb;
            Vector3 v = Vector3.zero, w = Vector3.zero;
            if (rb.hasMove) v = (rb.movePosition - rb.pos) / dt;
            if (rb.hasMoveRotation)
            {
                Quaternion delta = rb.moveRotation * Quaternion.Inverse(rb.rot);
                if (delta.w < 0f) delta = new Quaternion(-delta.x, -delta.y, -delta.z, -delta.w);
                delta.ToAngleAxis(out float angle, out Vector3 axis);
                if (angle > 1e-6f && axis.sqrMagnitude > 0.5f) w = axis.normalized * (angle * Mathf.Deg2Rad / dt);
            }
            rb.vel = v;
            rb.angVel = w;
            jb.Velocity = ToJ(v);
            jb.AngularVelocity = ToJ(w);
        }

        static void PrepareDynamic(Rigidbody rb, float dt)
        {
            JRigidBody jb = rb.jb;
            Vector3 v = ToV(jb.Velocity), w = ToV(jb.AngularVelocity);
            Vector3 v0 = v, w0 = w;
            bool pushed = rb.force != Vector3.zero || rb.impulse != Vector3.zero || rb.torque != Vector3.zero || rb.angularImpulse != Vector3.zero;
            if (pushed)
            {
                // Continuous forces and impulses (as a force over the step) act in every substep, as gravity does, so a
                // body they hold still reads zero velocity; the velocity change by the end of the step is the same.
                rb.substepVelocity = Frozen(rb, (rb.force + rb.impulse / dt) / rb.mass, true);
                rb.substepAngularVelocity = Frozen(rb, rb.WorldInverseInertia(rb.torque + rb.angularImpulse / dt), false);
                if (rb.substepVelocity != Vector3.zero || rb.substepAngularVelocity != Vector3.zero) forced.Add(rb);
            }
            if (rb.linearDamping > 0f) v *= 1f / (1f + rb.linearDamping * dt);
            if (rb.angularDamping > 0f) w *= 1f / (1f + rb.angularDamping * dt);
            w = Vector3.ClampMagnitude(w, rb.maxAngularVelocity);
            v = Vector3.ClampMagnitude(v, rb.maxLinearVelocity);
            // A body pushed in a step does not fall asleep (the engine's AddForce wakes it), even when the forces hold it still.
            if (pushed)
            {
                if (!jb.IsActive) jb.SetActivationState(true);
                if (!rb.keepAwake) { jb.DeactivationTime = TimeSpan.FromDays(1); rb.keepAwake = true; }
                rb.lastPush = stepIndex;
            }
            else if (rb.keepAwake && stepIndex - rb.lastPush > 1)
            {
                jb.DeactivationTime = TimeSpan.FromSeconds(1);
                rb.keepAwake = false;
            }
            if (!v.Equals(v0)) jb.Velocity = ToJ(v);
            if (!w.Equals(w0)) jb.AngularVelocity = ToJ(w);
        }

        static Vector3 Frozen(Rigidbody rb, Vector3 v, bool linear)
        {
            RigidbodyConstraints c = rb.constraints;
            if (c == RigidbodyConstraints.None) return v;
            if ((c & (linear ? RigidbodyConstraints.FreezePositionX : RigidbodyConstraints.FreezeRotationX)) != 0) v.x = 0f;
            if ((c & (linear ? RigidbodyConstraints.FreezePositionY : RigidbodyConstraints.FreezeRotationY)) != 0) v.y = 0f;
            if ((c & (linear ? RigidbodyConstraints.FreezePositionZ : RigidbodyConstraints.FreezeRotationZ)) != 0) v.z = 0f;
            return v;
        }

        static void ApplySubstepForces(float h)
        {
            foreach (Rigidbody rb in forced)
            {
                if (rb.jb == null) continue;
                ref RigidBodyData d = ref rb.jb.Data;
                d.Velocity += ToJ(rb.substepVelocity * h);
                d.AngularVelocity += ToJ(rb.substepAngularVelocity * h);
            }
        }

        static void ClampVelocities(Rigidbody rb)
        {
            JRigidBody jb = rb.jb;
            Vector3 w = ToV(jb.AngularVelocity);
            if (w.sqrMagnitude > rb.maxAngularVelocity * rb.maxAngularVelocity) jb.AngularVelocity = ToJ(Vector3.ClampMagnitude(w, rb.maxAngularVelocity));
            Vector3 v = ToV(jb.Velocity);
            if (v.sqrMagnitude > rb.maxLinearVelocity * rb.maxLinearVelocity) jb.Velocity = ToJ(Vector3.ClampMagnitude(v, rb.maxLinearVelocity));
        }

        static void CheckJointBreaks(float dt)
        {
            jointsCopy.Clear();
            jointsCopy.AddRange(joints);
            foreach (Joint j in jointsCopy)
            {
                JointState js = j.js;
                if (js.constraints.Count == 0) continue;
                Vector3 f = js.linearImpulse / dt, t = js.torque + js.angularImpulse / dt;
                js.force = f;
                js.torque = t;
                if (f.magnitude > j.breakForce || t.magnitude > j.breakTorque)
                {
                    float limit = f.magnitude > j.breakForce ? j.breakForce : j.breakTorque;
                    RemoveConstraints(j);
                    js.broken = true;
                    foreach (Component c in j.gameObject.GetComponents<MonoBehaviour>())
                        Engine.CallMessage(c, "OnJointBreak", limit, true);
                    Object.Destroy(j);
                }
            }
        }

        // ---------------------------------------------------------------- filters and materials

        static (int, int) Pair(int a, int b) => a < b ? (a, b) : (b, a);

        internal static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            var key = Pair(a.GetInstanceID(), b.GetInstanceID());
            if (ignore) ignoredColliders.Add(key); else ignoredColliders.Remove(key);
            if (ignore && world != null) RemoveArbiters(a, b);
        }

        internal static bool GetIgnoreCollision(Collider a, Collider b) => ignoredColliders.Contains(Pair(a.GetInstanceID(), b.GetInstanceID()));

        static void RemoveArbiters(Collider a, Collider b)
        {
            foreach (RigidBodyShape sa in a.state.shapes)
                foreach (RigidBodyShape sb in b.state.shapes)
                {
                    if (world.GetArbiter(sa.ShapeId, sb.ShapeId, out Arbiter arb)) world.Remove(arb);
                    if (world.GetArbiter(sb.ShapeId, sa.ShapeId, out arb)) world.Remove(arb);
                }
        }

        internal static bool LayersCollide(int a, int b) => (layerIgnore[a & 31] & (1u << (b & 31))) == 0;

        static bool Allowed(Collider a, Collider b)
        {
            if (a == null || b == null) return true;
            if (a.isTrigger || b.isTrigger) return false;
            Rigidbody ra = a.state.body, rb = b.state.body;
            if (ra != null && !ra.detectCollisions || rb != null && !rb.detectCollisions) return false;
            if (!LayersCollide(a.gameObject.layer, b.gameObject.layer)) return false;
            if (ignoredColliders.Count > 0 && ignoredColliders.Contains(Pair(a.GetInstanceID(), b.GetInstanceID()))) return false;
            if (ra != null && rb != null && jointPairs.Count > 0 && jointPairs.Contains(Pair(ra.order, rb.order))) return false;
            return true;
        }

        static Collider Owner(IDynamicTreeProxy p) => p is Shape s && owners.TryGetValue(s.ShapeId, out Collider c) ? c : null;

        /// <summary>Drops contacts of triggers, ignored pairs and layers, jointed bodies and bodies that detect no collisions.</summary>
        sealed class CollisionFilter : INarrowPhaseFilter
        {
            readonly TriangleEdgeCollisionFilter edges = new TriangleEdgeCollisionFilter();

            public bool Filter(RigidBodyShape shapeA, RigidBodyShape shapeB, ref JVector pointA, ref JVector pointB, ref JVector normal, ref float penetration)
            {
                if (!Allowed(Owner(shapeA), Owner(shapeB))) return false;
                if (shapeA is TriangleShape || shapeB is TriangleShape)
                    return edges.Filter(shapeA, shapeB, ref pointA, ref pointB, ref normal, ref penetration);
                return true;
            }
        }

        static float Combine(float a, float b, PhysicsMaterialCombine ma, PhysicsMaterialCombine mb)
        {
            PhysicsMaterialCombine m = (PhysicsMaterialCombine)Math.Max((int)ma, (int)mb);
            switch (m)
            {
                case PhysicsMaterialCombine.Minimum: return Mathf.Min(a, b);
                case PhysicsMaterialCombine.Multiply: return a * b;
                case PhysicsMaterialCombine.Maximum: return Mathf.Max(a, b);
                default: return (a + b) * 0.5f;
            }
        }

        static void ApplyMaterials(TimeStep step)
        {
            ApplySubstepForces(step.SubstepDt);
            Span<ContactData> contacts = world.RawData.ActiveContacts;
            for (int i = 0; i < contacts.Length; i++)
            {
                ref ContactData cd = ref contacts[i];
                if (!owners.TryGetValue(cd.Key.Key1, out Collider a) || !owners.TryGetValue(cd.Key.Key2, out Collider b)) continue;
                PhysicsMaterial ma = a.sharedMaterial, mb = b.sharedMaterial;
                if (ma == null && mb == null)
                {
                    cd.Friction = 0.6f;
                    cd.Restitution = 0f;
                    continue;
                }
                // Only dynamicFriction feeds the contact friction, and PhysicsMaterial here has no
                // static friction at all. PhysX also applies a separate static friction to
                // contacts that are not sliding.
                float fa = ma != null ? ma.dynamicFriction : 0.6f, fb = mb != null ? mb.dynamicFriction : 0.6f;
                float ba = ma != null ? ma.bounciness : 0f, bb = mb != null ? mb.bounciness : 0f;
                cd.Friction = Mathf.Max(0f, Combine(fa, fb, ma?.frictionCombine ?? 0, mb?.frictionCombine ?? 0));
                cd.Restitution = Mathf.Clamp01(Combine(ba, bb, ma?.bounceCombine ?? 0, mb?.bounceCombine ?? 0));
            }
        }

        static Vector3[] RentSums()
        {
            if (impulseSums.Count == 0) return new Vector3[4];
            Vector3[] sums = impulseSums[impulseSums.Count - 1];
            impulseSums.RemoveAt(impulseSums.Count - 1);
            Array.Clear(sums, 0, sums.Length);
            return sums;
        }

        static void AccumulateImpulses(TimeStep step)
        {
            foreach (Joint j in joints)
            {
                JointState js = j.js;
                if (!js.built) continue;
                if (js.linear is BallSocket bs) js.linearImpulse += ToV(bs.Impulse);
                else if (js.linear is PointOnLine pl) js.linearImpulse += ToV(pl.Impulse);
                if (js.angular is FixedAngle fa) js.angularImpulse += ToV(fa.Impulse);
                else if (js.angular is HingeAngle ha) js.angularImpulse += ToV(ha.Impulse);
            }
            Span<ContactData> contacts = world.RawData.ActiveContacts;
            for (int i = 0; i < contacts.Length; i++)
            {
                ref ContactData cd = ref contacts[i];
                uint used = (cd.UsageMask | cd.UsageMask >> 4) & 0xF;
                if (used == 0) continue;
                if (!impulses.TryGetValue(cd.Key, out Vector3[] sums)) impulses[cd.Key] = sums = RentSums();
                stepContacts[cd.Key] = cd;
                if ((used & 1) != 0) sums[0] += ToV(cd.Contact0.Normal) * cd.Contact0.Impulse;
                if ((used & 2) != 0) sums[1] += ToV(cd.Contact1.Normal) * cd.Contact1.Impulse;
                if ((used & 4) != 0) sums[2] += ToV(cd.Contact2.Normal) * cd.Contact2.Impulse;
                if ((used & 8) != 0) sums[3] += ToV(cd.Contact3.Normal) * cd.Contact3.Impulse;
            }
        }

        /// <summary>
        /// Jitter2 parts overlapping bodies by a fifth of their overlap a step; the engine pushes the whole overlap out
        /// in the step, no faster than maxDepenetrationVelocity. The rest is moved here, shared by inverse mass (poses only).
        /// </summary>
        static void Depenetrate(float dt)
        {
            Span<ContactData> contacts = world.RawData.ActiveContacts;
            for (int i = 0; i < contacts.Length; i++)
            {
                ref ContactData cd = ref contacts[i];
                uint valid = cd.UsageMask & 0xF;
                if (valid == 0 || !owners.TryGetValue(cd.Key.Key1, out Collider c1) || !owners.TryGetValue(cd.Key.Key2, out Collider c2)) continue;
                ref RigidBodyData d1 = ref cd.Body1.Data;
                ref RigidBodyData d2 = ref cd.Body2.Data;
                float m1 = d1.MotionType == MotionType.Dynamic ? d1.InverseMassVector.X : 0f;
                float m2 = d2.MotionType == MotionType.Dynamic ? d2.InverseMassVector.X : 0f;
                if (!(m1 + m2 > 0f)) continue;
                float depth = 0f;
                JVector normal = JVector.Zero;
                for (int k = 0; k < 4; k++)
                {
                    if ((valid & (1u << k)) == 0) continue;
                    ref ContactData.Contact contact = ref ContactAt(ref cd, k);
                    // The normal points from body 1 to body 2; body 1's point past body 2's along it is overlap.
                    float d = JVector.Dot(d1.Position + contact.RelativePosition1 - d2.Position - contact.RelativePosition2, contact.Normal);
                    if (d > depth) { depth = d; normal = contact.Normal; }
                }
                Rigidbody r1 = c1.state.body, r2 = c2.state.body;
                float limit = Mathf.Min(r1 != null ? r1.maxDepenetrationVelocity : float.PositiveInfinity, r2 != null ? r2.maxDepenetrationVelocity : float.PositiveInfinity);
                float push = Mathf.Min(depth - ContactData.Contact.AllowedPenetration, limit * dt);
                if (!(push > 0f)) continue;
                d1.Position -= normal * (push * m1 / (m1 + m2));
                d2.Position += normal * (push * m2 / (m1 + m2));
            }
        }

        /// <summary>Contact k (0 to 3) of an arbiter's manifold.</summary>
        static ref ContactData.Contact ContactAt(ref ContactData cd, int k)
        {
            return ref k == 0 ? ref cd.Contact0 : ref k == 1 ? ref cd.Contact1 : ref k == 2 ? ref cd.Contact2 : ref cd.Contact3;
        }

        // ---------------------------------------------------------------- collision and trigger messages

        sealed class ContactPair
        {
            public Collider a, b;
            public readonly List<ContactPoint> points = new List<ContactPoint>();
            public Vector3 impulse;
        }

        static JRigidBody JitterBodyOf(Collider c) => c.state.body != null ? c.state.body.jb : c.state.staticBody;

        /// <summary>A collision or trigger message for one collider. A collision's argument is made only when a
        /// script takes it, so contacts that no script listens to allocate nothing.</summary>
        struct Message
        {
            public Collider self;
            public string name;
            public object argument;
            public ContactPair pair;
            public bool sideA, exit;
            public Vector3 relative;

            public object Argument()
            {
                if (argument != null || pair == null) return argument;
                argument = exit ? new Collision { m_Collider = sideA ? pair.b : pair.a } : MakeCollision(pair, sideA, relative);
                return argument;
            }
        }

        // Reused by every step: the last step's pairs go back to the pool once their exits are sent.
        static Dictionary<(Collider, Collider), ContactPair> spareContactPairs = new Dictionary<(Collider, Collider), ContactPair>();
        static HashSet<(Collider, Collider)> spareTriggerPairs = new HashSet<(Collider, Collider)>();
        static readonly List<ContactPair> pairPool = new List<ContactPair>();
        static readonly List<ContactData> touching = new List<ContactData>();
        static readonly HashSet<ArbiterKey> seenContacts = new HashSet<ArbiterKey>();
        static readonly List<Collider> triggerFound = new List<Collider>();
        static readonly List<Prim> triggerShapes = new List<Prim>();
        static readonly List<Message> messages = new List<Message>();
        static readonly List<MonoBehaviour> receivers = new List<MonoBehaviour>(), bodyReceivers = new List<MonoBehaviour>();

        static ContactPair RentPair(Collider a, Collider b)
        {
            ContactPair pair;
            if (pairPool.Count > 0)
            {
                pair = pairPool[pairPool.Count - 1];
                pairPool.RemoveAt(pairPool.Count - 1);
            }
            else pair = new ContactPair();
            pair.a = a;
            pair.b = b;
            return pair;
        }

        static void SendContacts()
        {
            Dictionary<(Collider, Collider), ContactPair> current = spareContactPairs;
            current.Clear();
            touching.Clear();
            seenContacts.Clear();
            foreach (ContactData contactData in world.RawData.Contacts)
                if ((contactData.UsageMask & 0xF) != 0 && seenContacts.Add(contactData.Key)) touching.Add(contactData);
            // A hit that parted within the step's substeps still touched in this step.
            foreach (var kv in stepContacts)
                if (seenContacts.Add(kv.Key)) touching.Add(kv.Value);
            for (int i = 0; i < touching.Count; i++)
            {
                ContactData cd = touching[i];
                uint valid = cd.UsageMask & 0xF;
                if (!owners.TryGetValue(cd.Key.Key1, out Collider c1) || !owners.TryGetValue(cd.Key.Key2, out Collider c2)) continue;
                if (c1 == c2) continue;
                JRigidBody j1 = JitterBodyOf(c1);
                bool swapped = j1 == null || !j1.Handle.Equals(cd.Body1);
                if (swapped) (c1, c2) = (c2, c1);
                // c1 is on body 1 now.
                bool flip = c1.state.order > c2.state.order;
                Collider a = flip ? c2 : c1, b = flip ? c1 : c2;
                var key = (a, b);
                if (!current.TryGetValue(key, out ContactPair pair)) current[key] = pair = RentPair(a, b);
                impulses.TryGetValue(cd.Key, out Vector3[] sums);
                JVector p1 = cd.Body1.Data.Position, p2 = cd.Body2.Data.Position;
                for (int k = 0; k < 4; k++)
                {
                    if ((valid & (1u << k)) == 0) continue;
                    ref ContactData.Contact contact = ref ContactAt(ref cd, k);
                    Vector3 w1 = ToV(p1) + ToV(contact.RelativePosition1), w2 = ToV(p2) + ToV(contact.RelativePosition2);
                    // Jitter's normal points from body 1 to body 2 and a positive impulse pushes body 2 along it.
                    Vector3 n = ToV(contact.Normal);
                    float separation = -Vector3.Dot(w1 - w2, n);
                    n = -n;
                    Vector3 imp = sums != null ? -sums[k] : Vector3.zero;
                    if (flip) { n = -n; imp = -imp; }
                    pair.points.Add(new ContactPoint { m_Point = (w1 + w2) * 0.5f, m_Normal = n, m_Impulse = imp, m_This = a, m_Other = b, m_Separation = separation });
                    pair.impulse += imp;
                }
            }

            messages.Clear();
            foreach (var kv in current)
            {
                ContactPair pair = kv.Value;
                if (pair.points.Count == 0) continue;
                string message = contactPairs.ContainsKey(kv.Key) ? "OnCollisionStay" : "OnCollisionEnter";
                Vector3 at = pair.points[0].point;
                Vector3 va = StepPointVelocity(pair.a, at), vb = StepPointVelocity(pair.b, at);
                messages.Add(new Message { self = pair.a, name = message, pair = pair, sideA = true, relative = vb - va });
                messages.Add(new Message { self = pair.b, name = message, pair = pair, sideA = false, relative = va - vb });
            }
            foreach (var kv in contactPairs)
            {
                if (current.ContainsKey(kv.Key)) continue;
                ContactPair pair = kv.Value;
                messages.Add(new Message { self = pair.a, name = "OnCollisionExit", pair = pair, sideA = true, exit = true });
                messages.Add(new Message { self = pair.b, name = "OnCollisionExit", pair = pair, sideA = false, exit = true });
            }
            Dictionary<(Collider, Collider), ContactPair> last = contactPairs;
            contactPairs = current;
            spareContactPairs = last;
            Dispatch(messages);
            foreach (ContactPair pair in last.Values)
            {
                pair.a = pair.b = null;
                pair.points.Clear();
                pair.impulse = Vector3.zero;
                pairPool.Add(pair);
            }
            last.Clear();
            messages.Clear();
        }

        static Vector3 StepPointVelocity(Collider c, Vector3 point)
        {
            Rigidbody rb = c.state.body;
            if (rb == null || rb.jb == null) return Vector3.zero;
            return rb.stepVelocity + Vector3.Cross(rb.stepAngularVelocity, point - rb.stepCenter);
        }

        static Collision MakeCollision(ContactPair pair, bool sideA, Vector3 relative)
        {
            var points = new ContactPoint[pair.points.Count];
            for (int i = 0; i < points.Length; i++)
            {
                ContactPoint p = pair.points[i];
                if (!sideA)
                {
                    p.m_Normal = -p.m_Normal;
                    p.m_Impulse = -p.m_Impulse;
                    p.m_This = pair.b;
                    p.m_Other = pair.a;
                }
                points[i] = p;
            }
            return new Collision
            {
                m_Collider = sideA ? pair.b : pair.a,
                m_Impulse = sideA ? pair.impulse : -pair.impulse,
                m_RelativeVelocity = relative,
                m_Contacts = points
            };
        }

        static void SendTriggers()
        {
            HashSet<(Collider, Collider)> current = spareTriggerPairs;
            current.Clear();
            List<Collider> found = triggerFound;
            List<Prim> shapes = triggerShapes;
            foreach (Collider t in colliders)
            {
                ColliderState ts = t.state;
                if (!ts.inWorld || !t.isTrigger) continue;
                Prim tp = t.WorldPrim();
                if (tp == null) continue;
                QueryIndex.Candidates(tp.min, tp.max, found, shapes);
                for (int i = 0; i < found.Count; i++)
                {
                    Collider c = found[i];
                    ColliderState cs = c.state;
                    if (c == t || !cs.inWorld) continue;
                    if (c.isTrigger && cs.order < ts.order) continue;
                    if (ts.body == null && cs.body == null) continue;
                    if (ts.body != null && ts.body == cs.body) continue;
                    if (!LayersCollide(t.gameObject.layer, c.gameObject.layer)) continue;
                    if (ignoredColliders.Count > 0 && ignoredColliders.Contains(Pair(t.GetInstanceID(), c.GetInstanceID()))) continue;
                    if (!Geo.Overlap(tp, shapes[i])) continue;
                    current.Add(ts.order < cs.order ? (t, c) : (c, t));
                }
            }
            messages.Clear();
            foreach (var pair in current)
            {
                string message = triggerPairs.Contains(pair) ? "OnTriggerStay" : "OnTriggerEnter";
                messages.Add(new Message { self = pair.Item1, name = message, argument = pair.Item2 });
                messages.Add(new Message { self = pair.Item2, name = message, argument = pair.Item1 });
            }
            foreach (var pair in triggerPairs)
            {
                if (current.Contains(pair)) continue;
                messages.Add(new Message { self = pair.Item1, name = "OnTriggerExit", argument = pair.Item2 });
                messages.Add(new Message { self = pair.Item2, name = "OnTriggerExit", argument = pair.Item1 });
            }
            spareTriggerPairs = triggerPairs;
            triggerPairs = current;
            Dispatch(messages);
            messages.Clear();
        }

        /// <summary>Sends each message to the scripts of the collider's GameObject and of its Rigidbody's GameObject.</summary>
        static void Dispatch(List<Message> list)
        {
            for (int e = 0; e < list.Count; e++)
            {
                Message m = list[e];
                Collider self = m.self;
                if (self == null || self.owner == null) continue;
                if (m.argument is Object o && ReferenceEquals(o, null)) continue;
                self.owner.GetComponents(receivers);
                Rigidbody rb = self.attachedRigidbody;
                if (rb != null && rb.owner != self.owner)
                {
                    rb.owner.GetComponents(bodyReceivers);
                    receivers.AddRange(bodyReceivers);
                }
                for (int i = 0; i < receivers.Count; i++)
                {
                    MonoBehaviour mb = receivers[i];
                    if (mb.destroyed) continue;
                    object argument = Engine.FindMethod(mb.GetType(), m.name, 1) != null ? m.Argument() : null;
                    Engine.CallMessage(mb, m.name, argument, true);
                }
            }
            receivers.Clear();
            bodyReceivers.Clear();
        }
    }
}
