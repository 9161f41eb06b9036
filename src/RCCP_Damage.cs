using System;
using System.Collections.Generic;
using QualeVo.Prototypes;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Collision damage of a vehicle. Each hit the vehicle's body takes dents the readable body meshes around the
    /// contact (vertices pushed inwards with a linear falloff, never further than Maximum damage from their original
    /// place), lowers the health of the side it landed on, pushes nearby wheels out of position and wears down the
    /// detachable parts near it. Repair (or repairNow) puts meshes, wheels, parts and zone health back as built.
    ///
    /// With an RCCP_DeformationSolver on the vehicle, dents only visit the vertex islands near the hit and the
    /// meshes ease into their dented shape over a few steps; without one the whole mesh is checked and the dent
    /// shows at once.
    /// </summary>
    [DefaultExecutionOrder(10)]
    [DisallowMultipleComponent]
    [MovedFrom(true, "", null, null)]
    public class RCCP_Damage : RCCP_Component
    {
        /// <summary>
        /// How wheel damage shows.
        /// </summary>
        public enum WheelDamageMode
        {
            /// <summary>Only the wheel models move; the wheels keep their place under the vehicle.</summary>
            VisualOnly,
            /// <summary>The wheels themselves move, so a bent corner changes how the vehicle rides and steers.</summary>
            Physical
        }

        /// <summary>
        /// The stored damage state, element by element.
        /// </summary>
        public static class DamageData
        {
            /// <summary>Vertices of one deformable mesh, in the mesh's own space.</summary>
            [Serializable]
            public class MeshData
            {
                public Vector3[] meshVerts;
            }

            /// <summary>Position of one wheel in the vehicle's space.</summary>
            [Serializable]
            public class WheelData
            {
                public Vector3 wheelPosition;
            }

            /// <summary>Vertex state of a boneless skinned mesh, with the renderer's path under the vehicle.</summary>
            [Serializable]
            public class SkinnedMeshState
            {
                public string rendererPath;
                public Vector3[] originalVertices;
                public Vector3[] vertices;
                public Vector3[] normals;
            }
        }

        [Tooltip("Layers whose objects can damage the vehicle. Hits with objects on other layers leave no mark.")]
        public LayerMask damageFilter = -1;

        [Tooltip("If on, hits dent the readable meshes of the body (wheel models excluded).")]
        public bool meshDeformation = true;

        [Tooltip("The farthest, in metres, a vertex or a wheel can be pushed from its original place. Steering misalignment and deflation in RCCP_DamageMechanics measure wheel damage against it.")]
        [Min(0f)]
        public float maximumDamage = 0.75f;

        [Tooltip("Radius, in metres, of the dent around the contact point. Vertices at the contact move the full depth, vertices at the radius do not move.")]
        [Min(0.01f)]
        public float deformationRadius = 0.75f;

        [Tooltip("The speed change, in m/s, that a hit must give the vehicle before it does any damage. Smaller knocks leave no mark.")]
        [Min(0f)]
        public float deformationThreshold = 1.5f;

        [Tooltip("Dent depth, in metres, per m/s of speed change above the threshold. With 0.035, stopping dead from 50 km/h dents about 0.44 m.")]
        [Min(0f)]
        public float deformationMultiplier = 0.035f;

        [Tooltip("If on, the normals of a dented mesh are recalculated, so the dent shades.")]
        public bool recalculateNormals = true;

        [Tooltip("If on, each hit lowers the health of the side it landed on (front, rear, left, right). RCCP_DamageMechanics reads it for engine damage and fire, the damage HUDs show it.")]
        public bool trackZoneHealth = true;

        [Tooltip("The share of a side's health that a dent as deep as Maximum damage takes. At 0.3, the fourth such hit wrecks the side.")]
        [Min(0f)]
        public float zoneDamageMultiplier = 0.3f;

        [Tooltip("If on, hits push the wheels near them out of position.")]
        public bool wheelDamage = true;

        [Tooltip("Radius, in metres, around the contact point within which a hit pushes a wheel.")]
        [Min(0.01f)]
        public float wheelDamageRadius = 1.25f;

        [Tooltip("Visual only moves the wheel models; Physical moves the wheels, so a bent corner rides and steers differently.")]
        public WheelDamageMode wheelDamageMode = WheelDamageMode.Physical;

        [Tooltip("If on, a wheel pushed as far as Maximum damage comes off.")]
        public bool wheelDetachment = false;

        [Tooltip("If on, hits wear down the RCCP_DetachablePart parts near them.")]
        public bool partDamage = true;

        [Tooltip("Radius, in metres, around the contact point within which a hit reaches a detachable part.")]
        [Min(0f)]
        public float partDamageRadius = 1f;

        [Tooltip("Set to repair the vehicle on the next frame. It clears itself.")]
        public bool repairNow = false;

        /// <summary>
        /// True while the meshes are still moving into their dented shape.
        /// </summary>
        [NonSerialized] public bool deformingNow;

        /// <summary>
        /// True once the meshes show the stored damage.
        /// </summary>
        [NonSerialized] public bool deformed = true;

        /// <summary>
        /// Health of each side (indexed by RCCP_DamageZone), 1 intact to 0 wrecked.
        /// </summary>
        [NonSerialized] public float[] zoneHealth;

        /// <summary>
        /// Vertices of the deformable meshes as built and as dented, in step with each other.
        /// </summary>
        [NonSerialized] public DamageData.MeshData[] originalMeshData, damagedMeshData;

        /// <summary>
        /// Wheel positions as built and as damaged, in step with CarController.AllWheelColliders.
        /// </summary>
        [NonSerialized] public DamageData.WheelData[] originalWheelData, damagedWheelData;

        private bool initialized;
        private bool damaged;
        private MeshFilter[] meshFilters;
        private Mesh[] meshes;
        private Vector3[][] shownVertices;
        private RCCP_SkinnedVertexDamage[] skinnedMeshes;
        private RCCP_DetachablePart[] parts;
        private bool[] wheelDetached;
        private Bounds bodyBounds;

        /// <summary>
        /// The detachable parts found at start, broken-off ones included.
        /// </summary>
        internal RCCP_DetachablePart[] Parts => parts;

        /// <summary>
        /// The vehicle's sounds, which play its crashes.
        /// </summary>
        public RCCP_Audio Audio => CarController ? CarController.Audio : null;

        /// <summary>
        /// The dent helpers of the boneless skinned meshes.
        /// </summary>
        internal RCCP_SkinnedVertexDamage[] SkinnedMeshes => skinnedMeshes;

        /// <summary>
        /// Whether each wheel (by AllWheelColliders index) has come off.
        /// </summary>
        internal bool[] WheelDetached => wheelDetached;

        /// <summary>
        /// The meshes that dents write into, in step with the mesh data.
        /// </summary>
        internal MeshFilter[] MeshFilters => meshFilters;

        private void Awake()
        {
            Initialize();
        }

        public override void OnEnable()
        {
            base.OnEnable();
            RCCP_Events.OnRCCPCollision += OnVehicleCollision;
        }

        public override void OnDisable()
        {
            base.OnDisable();
            RCCP_Events.OnRCCPCollision -= OnVehicleCollision;
        }

        private void OnDestroy()
        {
            if (skinnedMeshes == null)
                return;

            foreach (RCCP_SkinnedVertexDamage skinned in skinnedMeshes)
                skinned.Dispose();
        }

        /// <summary>
        /// Takes the vehicle as built: own copies of the readable body meshes, wheel positions, detachable parts and
        /// the body's bounds, which split it into the four sides.
        /// </summary>
        private void Initialize()
        {
            if (initialized || CarController == null)
                return;

            initialized = true;
            Transform root = CarController.transform;

            // Wheel models are the wheels' own business (tire squash, wobble), so they are never dented.
            var wheelModels = new List<Transform>();
            RCCP_WheelCollider[] wheels = CarController.AllWheelColliders;
            foreach (RCCP_WheelCollider wheel in wheels)
            {
                if (wheel && wheel.wheelModel)
                    wheelModels.Add(wheel.wheelModel);
            }

            var filters = new List<MeshFilter>();
            bool first = true;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null || UnderAny(filter.transform, wheelModels))
                    continue;

                // The bounds are kept in the vehicle's space, so the sides stay the vehicle's wherever it drives.
                Bounds local = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 inRoot = root.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (first)
                        bodyBounds = new Bounds(inRoot, Vector3.zero);
                    else
                        bodyBounds.Encapsulate(inRoot);
                    first = false;
                }

                // Only readable meshes can be dented; they still count for the body's extent.
                if (meshDeformation && filter.sharedMesh.isReadable)
                    filters.Add(filter);
            }

            meshFilters = filters.ToArray();
            meshes = new Mesh[meshFilters.Length];
            shownVertices = new Vector3[meshFilters.Length][];
            originalMeshData = new DamageData.MeshData[meshFilters.Length];
            damagedMeshData = new DamageData.MeshData[meshFilters.Length];
            for (int i = 0; i < meshFilters.Length; i++)
            {
                // The owned copy keeps the dents off the shared mesh asset.
                meshes[i] = meshFilters[i].mesh;
                meshes[i].MarkDynamic();
                Vector3[] vertices = meshes[i].vertices;
                originalMeshData[i] = new DamageData.MeshData { meshVerts = vertices };
                damagedMeshData[i] = new DamageData.MeshData { meshVerts = (Vector3[])vertices.Clone() };
                shownVertices[i] = (Vector3[])vertices.Clone();
            }

            var skinned = new List<RCCP_SkinnedVertexDamage>();
            if (meshDeformation)
            {
                foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // The dent helper takes boneless readable meshes only.
                    if (renderer.sharedMesh && renderer.sharedMesh.isReadable && renderer.bones.Length == 0 && renderer.sharedMesh.bindposes.Length == 0)
                        skinned.Add(new RCCP_SkinnedVertexDamage(renderer));
                }
            }
            skinnedMeshes = skinned.ToArray();

            originalWheelData = new DamageData.WheelData[wheels.Length];
            damagedWheelData = new DamageData.WheelData[wheels.Length];
            wheelDetached = new bool[wheels.Length];
            for (int i = 0; i < wheels.Length; i++)
            {
                Vector3 position = wheels[i] ? root.InverseTransformPoint(wheels[i].transform.position) : Vector3.zero;
                originalWheelData[i] = new DamageData.WheelData { wheelPosition = position };
                damagedWheelData[i] = new DamageData.WheelData { wheelPosition = position };
            }

            parts = root.GetComponentsInChildren<RCCP_DetachablePart>(true);

            zoneHealth = new float[] { 1f, 1f, 1f, 1f };
        }

        private void Update()
        {
            if (repairNow)
            {
                repairNow = false;
                RCCP.Repair(CarController);
            }

            if (deformingNow)
                ShowDamage();
        }

        private void LateUpdate()
        {
            // Visual only damage offsets the wheel models after the wheels have placed them this frame.
            if (wheelDamageMode != WheelDamageMode.VisualOnly || damagedWheelData == null)
                return;

            RCCP_WheelCollider[] wheels = CarController.AllWheelColliders;
            for (int i = 0; i < wheels.Length && i < damagedWheelData.Length; i++)
            {
                if (wheels[i] && wheels[i].wheelModel && !wheelDetached[i])
                    wheels[i].wheelModel.position += CarController.transform.TransformVector(damagedWheelData[i].wheelPosition - originalWheelData[i].wheelPosition);
            }
        }

        private void OnVehicleCollision(RCCP_CarController vehicle, Collision collision)
        {
            if (vehicle != CarController || !isActiveAndEnabled || collision.contactCount == 0 || CarController.Rigid == null)
                return;

            if (collision.gameObject && (damageFilter.value & (1 << collision.gameObject.layer)) == 0)
                return;

            float impulse = collision.impulse.magnitude;
            float speedChange = impulse / Mathf.Max(1f, CarController.Rigid.mass);
            if (speedChange < deformationThreshold)
                return;

            Vector3 point = Vector3.zero, normal = Vector3.zero;
            for (int i = 0; i < collision.contactCount; i++)
            {
                ContactPoint contact = collision.GetContact(i);
                point += contact.point;
                normal += contact.normal;
            }
            point /= collision.contactCount;

            // Whichever way the contact normal points, the dent goes into the body.
            Vector3 toCentre = CarController.transform.TransformPoint(bodyBounds.center) - point;
            if (normal.sqrMagnitude < 1e-8f)
                normal = toCentre;
            normal.Normalize();
            if (Vector3.Dot(normal, toCentre) < 0f)
                normal = -normal;

            float depth = Mathf.Min((speedChange - deformationThreshold) * deformationMultiplier, maximumDamage);
            OnCollision(point, normal, depth, impulse);
        }

        /// <summary>
        /// Applies one hit at a world point: a dent of the given depth (m) along the inward direction, the side's
        /// health, the wheels and the parts near it (these take the impulse, N s).
        /// </summary>
        public void OnCollision(Vector3 point, Vector3 inward, float depth, float impulse)
        {
            Initialize();

            if (depth <= 0f)
                return;

            MarkDamaged();

            if (meshDeformation)
                DeformMeshes(point, inward, depth);

            if (trackZoneHealth && maximumDamage > 0f)
            {
                int zone = (int)ZoneOf(point);
                zoneHealth[zone] = Mathf.Clamp01(zoneHealth[zone] - depth / maximumDamage * zoneDamageMultiplier);
            }

            if (wheelDamage)
                DamageWheels(point, inward, depth);

            if (partDamage)
                DamageParts(point, impulse);
        }

        private void DeformMeshes(Vector3 point, Vector3 inward, float depth)
        {
            RCCP_DeformationSolver solver = CarController.DeformationSolver;
            bool useIslands = solver && solver.isActiveAndEnabled && solver.IslandsBuilt;
            bool changed = false;

            for (int m = 0; m < meshFilters.Length; m++)
            {
                if (!meshFilters[m])
                    continue;

                Transform t = meshFilters[m].transform;
                Vector3 localPoint = t.InverseTransformPoint(point);
                Vector3 localPush = t.InverseTransformVector(inward * depth);
                Vector3 scale = t.lossyScale;
                float minScale = Mathf.Max(1e-4f, Mathf.Min(Mathf.Abs(scale.x), Mathf.Min(Mathf.Abs(scale.y), Mathf.Abs(scale.z))));

                if (useIslands)
                {
                    foreach (int[] island in solver.IslandsNear(m, localPoint, deformationRadius / minScale))
                        changed |= Dent(m, island, t, point, localPush);
                }
                else
                {
                    changed |= Dent(m, null, t, point, localPush);
                }
            }

            foreach (RCCP_SkinnedVertexDamage skinned in skinnedMeshes)
                skinned.Dent(point, inward, depth, deformationRadius, maximumDamage, recalculateNormals);

            if (changed)
            {
                deformingNow = true;
                deformed = false;
            }
        }

        /// <summary>
        /// Pushes the vertices of one mesh (all, or the given indices) within the radius of the point, with a linear
        /// falloff, keeping each within Maximum damage of its original place.
        /// </summary>
        private bool Dent(int m, int[] indices, Transform t, Vector3 point, Vector3 localPush)
        {
            Vector3[] original = originalMeshData[m].meshVerts;
            Vector3[] vertices = damagedMeshData[m].meshVerts;
            float sqrRadius = deformationRadius * deformationRadius;
            int count = indices != null ? indices.Length : vertices.Length;
            bool changed = false;

            for (int k = 0; k < count; k++)
            {
                int v = indices != null ? indices[k] : k;
                float sqrDistance = (t.TransformPoint(vertices[v]) - point).sqrMagnitude;
                if (sqrDistance >= sqrRadius)
                    continue;

                Vector3 next = vertices[v] + localPush * (1f - Mathf.Sqrt(sqrDistance) / deformationRadius);
                Vector3 offset = t.TransformVector(next - original[v]);
                if (offset.sqrMagnitude > maximumDamage * maximumDamage)
                    next = original[v] + t.InverseTransformVector(offset.normalized * maximumDamage);

                vertices[v] = next;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Moves the shown meshes toward the stored damage: at once, or at the deformation solver's pace.
        /// </summary>
        private void ShowDamage()
        {
            RCCP_DeformationSolver solver = CarController.DeformationSolver;
            float share = solver && solver.isActiveAndEnabled ? solver.SettleShare(Time.deltaTime) : 1f;
            bool settled = true;

            for (int m = 0; m < meshes.Length; m++)
            {
                Vector3[] shown = shownVertices[m], target = damagedMeshData[m].meshVerts;
                for (int v = 0; v < shown.Length; v++)
                {
                    Vector3 next = Vector3.Lerp(shown[v], target[v], share);
                    if ((target[v] - next).sqrMagnitude > 1e-6f)
                        settled = false;
                    shown[v] = next;
                }
            }

            if (settled)
            {
                for (int m = 0; m < meshes.Length; m++)
                    Array.Copy(damagedMeshData[m].meshVerts, shownVertices[m], shownVertices[m].Length);
            }

            UploadMeshes();

            deformingNow = !settled;
            deformed = settled;
        }

        private void UploadMeshes()
        {
            for (int m = 0; m < meshes.Length; m++)
            {
                if (!meshes[m])
                    continue;

                meshes[m].vertices = shownVertices[m];
                if (recalculateNormals)
                    meshes[m].RecalculateNormals();
                meshes[m].RecalculateBounds();
            }
        }

        private void DamageWheels(Vector3 point, Vector3 inward, float depth)
        {
            RCCP_WheelCollider[] wheels = CarController.AllWheelColliders;
            Transform root = CarController.transform;
            Vector3 localPush = root.InverseTransformVector(inward * depth);

            for (int i = 0; i < wheels.Length && i < damagedWheelData.Length; i++)
            {
                if (!wheels[i] || wheelDetached[i])
                    continue;

                float distance = Vector3.Distance(root.TransformPoint(damagedWheelData[i].wheelPosition), point);
                if (distance >= wheelDamageRadius)
                    continue;

                Vector3 offset = damagedWheelData[i].wheelPosition - originalWheelData[i].wheelPosition + localPush * (1f - distance / wheelDamageRadius);
                offset = Vector3.ClampMagnitude(offset, maximumDamage);
                damagedWheelData[i].wheelPosition = originalWheelData[i].wheelPosition + offset;

                if (wheelDamageMode == WheelDamageMode.Physical)
                    wheels[i].transform.position = root.TransformPoint(damagedWheelData[i].wheelPosition);

                if (wheelDetachment && maximumDamage > 0f && offset.magnitude >= maximumDamage - 1e-4f)
                    DetachWheel(wheels[i]);
            }
        }

        private void DamageParts(Vector3 point, float impulse)
        {
            foreach (RCCP_DetachablePart part in parts)
            {
                if (!part || part.Broken)
                    continue;

                // The part takes less of the hit the farther its colliders are from the contact.
                float distance = float.MaxValue;
                foreach (Collider partCollider in part.GetComponentsInChildren<Collider>())
                    distance = Mathf.Min(distance, Mathf.Sqrt(partCollider.bounds.SqrDistance(point)));

                if (distance < partDamageRadius)
                    part.OnCollision(impulse * (1f - distance / partDamageRadius));
            }
        }

        /// <summary>
        /// The side of the body a world point lies on: the body's bounds, in the vehicle's space, split along their
        /// diagonals.
        /// </summary>
        public RCCP_DamageZone ZoneOf(Vector3 point)
        {
            Initialize();

            Vector3 local = CarController.transform.InverseTransformPoint(point) - bodyBounds.center;
            float x = local.x / Mathf.Max(0.01f, bodyBounds.extents.x);
            float z = local.z / Mathf.Max(0.01f, bodyBounds.extents.z);

            if (Mathf.Abs(z) >= Mathf.Abs(x))
                return z >= 0f ? RCCP_DamageZone.Front : RCCP_DamageZone.Rear;

            return x >= 0f ? RCCP_DamageZone.Right : RCCP_DamageZone.Left;
        }

        /// <summary>
        /// Health of a side, 1 intact to 0 wrecked; 1 while zone tracking is off.
        /// </summary>
        public float GetZoneHealth(RCCP_DamageZone zone)
        {
            if (!trackZoneHealth || zoneHealth == null)
                return 1f;

            return zoneHealth[(int)zone];
        }

        /// <summary>
        /// 0 intact, 1 when all four sides are wrecked.
        /// </summary>
        public float GetOverallDamageRatio()
        {
            float health = 0f;
            for (int i = 0; i < 4; i++)
                health += GetZoneHealth((RCCP_DamageZone)i);

            return 1f - health / 4f;
        }

        /// <summary>
        /// How far, in metres, a wheel (by AllWheelColliders index) has been pushed from its place.
        /// </summary>
        public float GetWheelDamageOffset(int index)
        {
            if (damagedWheelData == null || index < 0 || index >= damagedWheelData.Length)
                return 0f;

            return (damagedWheelData[index].wheelPosition - originalWheelData[index].wheelPosition).magnitude;
        }

        /// <summary>
        /// Flags the vehicle as damaged, so the next repair writes the meshes back.
        /// </summary>
        public void MarkDamaged()
        {
            damaged = true;
        }

        /// <summary>
        /// Knocks a wheel off: the wheel stops carrying the vehicle, a copy of its model falls away as a loose body (the
        /// model itself hides until a repair), and the wheel-detached event is raised. A wheel its own OnRepair put back
        /// can come off again.
        /// </summary>
        public void DetachWheel(RCCP_WheelCollider wheel)
        {
            Initialize();

            int index = Array.IndexOf(CarController.AllWheelColliders, wheel);
            if (index < 0 || (wheelDetached[index] && !wheel.IsLive))
                return;

            MarkDamaged();
            wheelDetached[index] = true;
            wheel.enabled = false;
            wheel.solverLive = false;

            if (wheel.wheelModel)
            {
                Transform model = wheel.wheelModel;
                GameObject debris = Instantiate(model.gameObject, model.position, model.rotation);
                debris.name = model.name;
                debris.transform.localScale = model.lossyScale;
                Rigidbody body = debris.AddComponent<Rigidbody>();
                body.mass = Mathf.Max(1f, wheel.wheelSettings.mass);
                if (CarController.Rigid)
                    body.linearVelocity = CarController.Rigid.GetPointVelocity(model.position);
                SphereCollider sphere = debris.AddComponent<SphereCollider>();
                sphere.radius = wheel.Radius / Mathf.Max(1e-4f, model.lossyScale.y);
                model.gameObject.SetActive(false);
                wheel.detachedDebris.RemoveAll(piece => piece == null);
                wheel.detachedDebris.Add(debris);
            }

            RCCP_Events.Event_OnRCCPWheelDetached(CarController, wheel);
        }

        /// <summary>
        /// Puts the vehicle's damage back as built: meshes, zone health, wheels and parts. RCCP.Repair calls it before
        /// it raises the repaired event for the other parts.
        /// </summary>
        public void Repair()
        {
            Initialize();

            // Meshes are written back only when a dent has touched them.
            if (damaged)
            {
                for (int m = 0; m < meshes.Length; m++)
                {
                    Array.Copy(originalMeshData[m].meshVerts, damagedMeshData[m].meshVerts, originalMeshData[m].meshVerts.Length);
                    Array.Copy(originalMeshData[m].meshVerts, shownVertices[m], shownVertices[m].Length);
                }
                UploadMeshes();

                foreach (RCCP_SkinnedVertexDamage skinned in skinnedMeshes)
                    skinned.Repair();
            }

            // Parts can be hit on their own, so they and the wheels are always put back.
            RepairWheels();

            foreach (RCCP_DetachablePart part in parts)
            {
                if (part)
                    part.OnRepair();
            }

            for (int i = 0; i < zoneHealth.Length; i++)
                zoneHealth[i] = 1f;

            damaged = false;
            deformingNow = false;
            deformed = true;
        }

        private void RepairWheels()
        {
            RCCP_WheelCollider[] wheels = CarController.AllWheelColliders;
            Transform root = CarController.transform;

            for (int i = 0; i < wheels.Length && i < damagedWheelData.Length; i++)
            {
                damagedWheelData[i].wheelPosition = originalWheelData[i].wheelPosition;

                if (!wheels[i])
                    continue;

                wheels[i].Inflate();

                wheels[i].transform.position = root.TransformPoint(originalWheelData[i].wheelPosition);

                if (wheelDetached[i])
                {
                    wheelDetached[i] = false;
                    wheels[i].OnRepair();
                }
            }
        }

        private static bool UnderAny(Transform t, List<Transform> roots)
        {
            for (Transform current = t; current != null; current = current.parent)
            {
                if (roots.Contains(current))
                    return true;
            }

            return false;
        }
    }
}
