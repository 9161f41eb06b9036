// Stand-in for the engine's API: Collider and the Box, Sphere, Capsule, Mesh and Wheel colliders. A collider
// belongs to the nearest Rigidbody in its parents (as part of a compound body) or is static; the physics world
// picks up changes at its next step, the queries at once. ColliderState is its runtime state in the world.
using System;
using System.Collections.Generic;
using Jitter2.Collision.Shapes;
using JRigidBody = Jitter2.Dynamics.RigidBody;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool enabledValue = true;
        bool isTriggerValue;
        PhysicsMaterial sharedMaterialValue;
        float contactOffsetValue = 0.01f;
        [NonSerialized] PhysicsMaterial instanceMaterial;
        [NonSerialized] internal ColliderState state = new ColliderState();

        void Awake() => PhysicsWorld.Register(this);

        public bool enabled { get => enabledValue; set { if (enabledValue != value) { enabledValue = value; Changed(); } } }
        public bool isTrigger { get => isTriggerValue; set { if (isTriggerValue != value) { isTriggerValue = value; Changed(); } } }
        public float contactOffset { get => contactOffsetValue; set => contactOffsetValue = Mathf.Max(value, 0f); }

        public PhysicsMaterial sharedMaterial
        {
            get => sharedMaterialValue;
            set { sharedMaterialValue = value; instanceMaterial = null; }
        }

        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    Rigidbody rb = t.gameObject.GetComponent<Rigidbody>();
                    if (rb != null) return rb;
                }
                return null;
            }
        }

        /// <summary>World-space bounding box of the collider.</summary>
        public Bounds bounds
        {
            get
            {
                Prim p = WorldPrim();
                return p == null ? new Bounds(transform.position, Vector3.zero) : p.Bounds;
            }
        }

        /// <summary>Casts a ray against this collider only (front faces of meshes); the origin inside gives no hit.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Prim p = WorldPrim();
            if (p == null || !enabledValue) return false;
            if (!Geo.Sweep(p, ray.origin, ray.direction, 0f, maxDistance, false, out ShapeHit h) || h.startInside) return false;
            hitInfo = PhysicsQueries.ToHit(this, h);
            return true;
        }

        internal void Changed()
        {
            QueryIndex.MarkDirty();
            state.dirty = true;
            state.geometryVersion = int.MinValue;
        }

        /// <summary>The collider's shape in world space, recomputed when its transform or its settings changed.</summary>
        internal Prim WorldPrim()
        {
            if (owner == null) return null;
            Transform t = state.transform ??= owner.transform;
            if (state.geometryVersion == t.version) return state.world;
            // A moved box, sphere or capsule is redescribed in its own prim (the query index keeps copies); a mesh
            // gets new arrays anyway.
            Prim p = state.world != null && !(this is MeshCollider) ? state.world : new Prim();
            Describe(p, t.localToWorldMatrix);
            state.geometryVersion = t.version;
            if (p.kind == PrimKind.None) { state.world = null; return null; }
            p.ComputeBounds();
            state.world = p;
            return p;
        }

        /// <summary>Fills the prim with the collider's shape mapped by m (collider space to the target frame).</summary>
        internal virtual void Describe(Prim p, Matrix4x4 m) => p.kind = PrimKind.None;

        internal static void Decompose(Matrix4x4 m, out Vector3 scale, out Quaternion rotation)
        {
            Vector3 cx = m.MultiplyVector(Vector3.right), cy = m.MultiplyVector(Vector3.up), cz = m.MultiplyVector(Vector3.forward);
            scale = new Vector3(cx.magnitude, cy.magnitude, cz.magnitude);
            if (scale.y < 1e-12f || scale.z < 1e-12f) { rotation = Quaternion.identity; return; }
            rotation = Quaternion.LookRotation(cz / scale.z, cy / scale.y);
        }
    }

    public sealed class BoxCollider : Collider
    {
        Vector3 centerValue;
        Vector3 sizeValue = Vector3.one;

        public Vector3 center { get => centerValue; set { centerValue = value; Changed(); } }
        public Vector3 size { get => sizeValue; set { sizeValue = value; Changed(); } }

        internal override void Describe(Prim p, Matrix4x4 m)
        {
            Decompose(m, out Vector3 scale, out Quaternion rotation);
            p.kind = PrimKind.Box;
            p.center = m.MultiplyPoint3x4(centerValue);
            p.rotation = rotation;
            p.half = new Vector3(Mathf.Abs(sizeValue.x * scale.x), Mathf.Abs(sizeValue.y * scale.y), Mathf.Abs(sizeValue.z * scale.z)) * 0.5f;
        }
    }

    public sealed class SphereCollider : Collider
    {
        Vector3 centerValue;
        float radiusValue = 0.5f;

        public float radius { get => radiusValue; set { radiusValue = value; Changed(); } }

        internal override void Describe(Prim p, Matrix4x4 m)
        {
            Decompose(m, out Vector3 scale, out _);
            p.kind = PrimKind.Sphere;
            p.center = m.MultiplyPoint3x4(centerValue);
            p.radius = Mathf.Abs(radiusValue) * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
        }
    }

    public sealed class CapsuleCollider : Collider
    {
        Vector3 centerValue;
        float radiusValue = 0.5f;
        float heightValue = 2f;
        int directionValue = 1;

        /// <summary>The axis of the capsule: 0 X, 1 Y, 2 Z.</summary>
        public int direction { get => directionValue; set { directionValue = value; Changed(); } }

        internal override void Describe(Prim p, Matrix4x4 m)
        {
            Decompose(m, out Vector3 scale, out Quaternion rotation);
            int axis = Mathf.Clamp(directionValue, 0, 2);
            float axisScale = scale[axis];
            float radialScale = Mathf.Max(scale[(axis + 1) % 3], scale[(axis + 2) % 3]);
            float r = Mathf.Abs(radiusValue) * radialScale;
            float halfHeight = Mathf.Max(Mathf.Abs(heightValue) * axisScale * 0.5f, r);
            Vector3 unit = Vector3.zero;
            unit[axis] = 1f;
            Vector3 dir = rotation * unit;
            Vector3 c = m.MultiplyPoint3x4(centerValue);
            p.kind = PrimKind.Capsule;
            p.center = c;
            p.radius = r;
            p.a = c - dir * (halfHeight - r);
            p.b = c + dir * (halfHeight - r);
            p.rotation = rotation;
        }
    }

    public sealed class MeshCollider : Collider
    {
        Mesh meshValue;
        bool convexValue;
        public Mesh sharedMesh
        {
            get => meshValue;
            set
            {
                meshValue = value;
                Changed();
            }
        }

        public bool convex { get => convexValue; set { convexValue = value; Changed(); } }

        internal override void Describe(Prim p, Matrix4x4 m)
        {
            if (meshValue == null || meshValue.vertexCount == 0) { p.kind = PrimKind.None; return; }
            Vector3[] source = meshValue.VertexData;
            var verts = new Vector3[source.Length];
            for (int i = 0; i < source.Length; i++) verts[i] = m.MultiplyPoint3x4(source[i]);
            var indices = meshValue.TriangleIndices();
            var tris = new int[indices.Count - indices.Count % 3];
            for (int i = 0; i < tris.Length; i++) tris[i] = indices[i];
            if (Vector3.Dot(Vector3.Cross(m.MultiplyVector(Vector3.right), m.MultiplyVector(Vector3.up)), m.MultiplyVector(Vector3.forward)) < 0f)
                for (int i = 0; i < tris.Length; i += 3) (tris[i + 1], tris[i + 2]) = (tris[i + 2], tris[i + 1]);
            p.kind = PrimKind.Mesh;
            p.verts = verts;
            p.tris = tris;
            p.convex = convexValue;
            p.center = m.MultiplyPoint3x4(meshValue.bounds.center);
        }
    }

    /// <summary>The engine's wheel collider; the project's own wheel solver does the wheels, so it takes part in nothing.</summary>
    public sealed class WheelCollider : Collider { }

    /// <summary>Runtime state of a collider in the physics world.</summary>
    internal sealed class ColliderState
    {
        public bool registered, inWorld, dirty = true;
        public int order;
        public Rigidbody body;
        public JRigidBody staticBody;
        public readonly List<RigidBodyShape> shapes = new List<RigidBodyShape>();
        public Matrix4x4 local;
        public Vector3 staticScale;
        public int poseVersion = int.MinValue;
        public Prim world;
        public Transform transform;
        public int geometryVersion = int.MinValue;
    }
}
