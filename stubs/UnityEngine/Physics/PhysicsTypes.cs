// Stand-in for the engine's API: the physics value types and enums (ForceMode, RigidbodyConstraints, LayerMask
// with its layer table, RaycastHit, ContactPoint, Collision, PhysicsMaterial, QueryParameters, WheelHit...).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum SimulationMode { FixedUpdate, Update, Script }
    public enum PhysicsMaterialCombine { Average = 0, Minimum = 2, Multiply = 1, Maximum = 3 }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112,
        FreezeAll = 126
    }

    public struct LayerMask
    {
        int mask;

        /// <summary>
        /// Only the five built-in layers have names in this stub. NameToLayer therefore gives -1,
        /// and GetMask sets no bit, for any user-defined layer name, unlike Unity, which also
        /// resolves the layers named in the project settings.
        /// </summary>
        static readonly string[] names = DefaultNames();

        static string[] DefaultNames()
        {
            var n = new string[32];
            for (int i = 0; i < 32; i++) n[i] = string.Empty;
            n[0] = "Default";
            n[1] = "TransparentFX";
            n[2] = "Ignore Raycast";
            n[4] = "Water";
            n[5] = "UI";
            return n;
        }

        public int value { get => mask; set => mask = value; }

        public static implicit operator int(LayerMask mask) => mask.mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { mask = intVal };

        public static int NameToLayer(string layerName)
        {
            if (string.IsNullOrEmpty(layerName)) return -1;
            for (int i = 0; i < 32; i++)
                if (names[i] == layerName) return i;
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) throw new ArgumentNullException(nameof(layerNames));
            int result = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) result |= 1 << layer;
            }
            return result;
        }

        public override string ToString() => mask.ToString();
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal Vector3 m_Barycentric;
        internal float m_Distance;
        internal int m_FaceID;
        internal Collider m_Collider;

        public Collider collider => m_Collider;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public int triangleIndex => m_FaceID;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
    }

    public struct ContactPoint
    {
        /// <summary>
        /// The impulse and separation are stored but nothing reads them, unlike Unity's
        /// ContactPoint, which exposes both as the impulse and separation properties.
        /// </summary>
        internal Vector3 m_Point, m_Normal, m_Impulse;
        internal Collider m_This, m_Other;
        internal float m_Separation;

        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public Collider thisCollider => m_This;
        public Collider otherCollider => m_Other;
    }

    /// <summary>A contact between two colliders as one side of it sees it (other collider, its body, the contact points).</summary>
    public class Collision
    {
        internal Collider m_Collider;
        internal Vector3 m_Impulse, m_RelativeVelocity;
        internal ContactPoint[] m_Contacts = Array.Empty<ContactPoint>();

        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public GameObject gameObject => m_Collider != null ? m_Collider.gameObject : null;

        public Vector3 impulse => m_Impulse;
        public Vector3 relativeVelocity => m_RelativeVelocity;
        public int contactCount => m_Contacts.Length;
        public ContactPoint GetContact(int index) => m_Contacts[index];
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { name = string.Empty; }

        public float dynamicFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; } = PhysicsMaterialCombine.Average;
        public PhysicsMaterialCombine bounceCombine { get; set; } = PhysicsMaterialCombine.Average;
    }

    public struct QueryParameters
    {
        public int layerMask;
        public bool hitMultipleFaces;
        public QueryTriggerInteraction hitTriggers;
        public bool hitBackfaces;

        public QueryParameters(int layerMask = Physics.DefaultRaycastLayers, bool hitMultipleFaces = false,
            QueryTriggerInteraction hitTriggers = QueryTriggerInteraction.UseGlobal, bool hitBackfaces = false)
        {
            this.layerMask = layerMask;
            this.hitMultipleFaces = hitMultipleFaces;
            this.hitTriggers = hitTriggers;
            this.hitBackfaces = hitBackfaces;
        }

        public static QueryParameters Default => new QueryParameters(Physics.DefaultRaycastLayers, false, QueryTriggerInteraction.UseGlobal, false);
    }

    public struct WheelHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Vector3 forwardDir { get; set; }
        public Vector3 sidewaysDir { get; set; }
        public float force { get; set; }
        public float forwardSlip { get; set; }
        public float sidewaysSlip { get; set; }
    }

    public struct WheelFrictionCurve
    {
        public float extremumSlip { get; set; }
        public float extremumValue { get; set; }
        public float asymptoteSlip { get; set; }
        public float asymptoteValue { get; set; }
        public float stiffness { get; set; }
    }
}
