/*
 * Clones the tire meshes of every aligned wheel under the parent car controller and flattens each
 * tire near its ground contact every frame. Compression comes from wheel load, pressure and a
 * visual stiffness, eased toward its target over time. Deformation runs either on the CPU, which
 * rewrites the clone's vertices and recalculates normals, or through compute kernels queued into
 * one shared command buffer that executes once per frame. RCCP_TireDeformationMath provides the
 * load-to-compression formula and the per-vertex displacement for the CPU path. RCCP_TireGpuMesh
 * keeps rest data and triangle adjacency in compute buffers for the GPU path. Clones replace each
 * filter's sharedMesh while active, and releasing them puts the source meshes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QualeVo
{

    /// <summary>
    /// Visual tire deformation for one car.
    /// </summary>
    [DefaultExecutionOrder(100)]
    [DisallowMultipleComponent]
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/Tire Deformation")]
    public sealed class RCCP_TireDeformation : MonoBehaviour
    {
        /// <summary>
        /// Uses GPU compute deformation when supported, otherwise the CPU. Change this before Play Mode. Turn off to always use the CPU.
        /// </summary>
        [Tooltip("Uses GPU compute deformation when supported, otherwise the CPU. Change this before Play Mode. Turn off to always use the CPU.")]
        public bool useGpu = true;
        /// <summary>
        /// Assigns the tire deformation compute shader. Materials and their lighting shaders stay unchanged.
        /// </summary>
        [Tooltip("Assigns the tire deformation compute shader. Materials and their lighting shaders stay unchanged.")]
        public ComputeShader deformationShader;

        /// <summary>
        /// Assign all tire materials before Play Mode. With no assigned materials, the component detects rubber by material name.
        /// </summary>
        [Tooltip("Assign all tire materials before Play Mode. With no assigned materials, the component detects rubber by material name.")]
        public List<Material> rubberMaterials = new List<Material>();

        /// <summary>
        /// Sets the visual tire pressure in bar. This value does not change grip or suspension.
        /// </summary>
        [Tooltip("Sets the visual tire pressure in bar. This value does not change grip or suspension.")]
        [Range(0.4f, 4f)]
        public float pressureBar = 2.2f;
        /// <summary>
        /// Sets the reference pressure in bar for Tire Stiffness.
        /// </summary>
        [Tooltip("Sets the reference pressure in bar for Tire Stiffness.")]
        [Min(0.4f)]
        public float nominalPressureBar = 2.2f;
        /// <summary>
        /// Sets the visual tire stiffness in N/m at the reference pressure. This is separate from the suspension spring.
        /// </summary>
        [Tooltip("Sets the visual tire stiffness in N/m at the reference pressure. This is separate from the suspension spring.")]
        [Min(1f)]
        public float tireStiffness = 200000f;
        /// <summary>
        /// Limits visual compression to this fraction of the wheel radius.
        /// </summary>
        [Tooltip("Limits visual compression to this fraction of the wheel radius.")]
        [Range(0.01f, 0.15f)]
        public float maximumCompression = 0.12f;
        /// <summary>
        /// Sets the lower sidewall expansion relative to tire compression.
        /// </summary>
        [Tooltip("Sets the lower sidewall expansion relative to tire compression.")]
        [Range(0f, 2f)]
        public float sidewallBulge = 1f;
        /// <summary>
        /// Sets how fast the visual compression follows the wheel load, in inverse seconds.
        /// </summary>
        [Tooltip("Sets how fast the visual compression follows the wheel load, in inverse seconds.")]
        [Min(1f)]
        public float response = 15f;

        /// <summary>
        /// One entry per wheel that BuildWheelMeshes accepted, holding that wheel's cloned tire
        /// meshes and its eased compression; ReleaseWheelMeshes empties it.
        /// </summary>
        readonly List<WheelVisual> wheels = new List<WheelVisual>();
        /// <summary>
        /// Compared element by element against rubberMaterials to decide whether the setup still
        /// falls back to material-name detection.
        /// </summary>
        [SerializeField] [HideInInspector] List<Material> detectedRubberMaterials;
        /// <summary>
        /// Fixed once in Start, so toggling useGpu afterwards changes nothing; it decides whether
        /// each tire mesh gets a GPU owner or a CPU vertex array.
        /// </summary>
        bool gpuActive;
        /// <summary>
        /// Set by RefreshWheelModels and consumed at the top of the next LateUpdate, so a rebuild
        /// never runs in the middle of another caller's frame.
        /// </summary>
        bool rebuildPending;
        /// <summary>
        /// Reused every frame: cleared, refilled with dispatches for all tires, then executed once
        /// at the end of LateUpdate.
        /// </summary>
        UnityEngine.Rendering.CommandBuffer gpuCommands;
        UnityEngine.Profiling.CustomSampler gpuSampler;

        /// <summary>Recreates the runtime mesh copies after wheel prefabs are swapped.</summary>
        public void RefreshWheelModels()
        {
            // Filters get their source meshes back before the old clones are destroyed, so no
            // renderer is left pointing at a destroyed mesh.
            ReleaseWheelMeshes();
            rebuildPending = true;
        }

        /// <summary>
        /// Checks run in order: a missing car controller or a missing compute shader in GPU mode
        /// disables the component before any mesh is cloned.
        /// </summary>
        void Start()
        {
            if (GetComponentInParent<RCCP_CarController>(true) == null)
            {
                Debug.LogError("Tire deformation needs a parent RCCP_CarController.", this);
                enabled = false;
                return;
            }
            // GPU mode needs both the useGpu flag and platform compute support; otherwise the CPU
            // path runs silently.
            gpuActive = useGpu && SystemInfo.supportsComputeShaders;
            if (gpuActive && deformationShader == null)
            {
                Debug.LogError("Tire GPU deformation needs an assigned compute shader.", this);
                enabled = false;
                return;
            }
            if (gpuActive)
            {
                gpuCommands = new UnityEngine.Rendering.CommandBuffer
                {
                    name = "RCCP Tire GPU"
                };
                // The second argument asks the profiler sampler to collect GPU timing too, so the
                // queued dispatches show up under this name.
                gpuSampler = UnityEngine.Profiling.CustomSampler.Create("RCCP Tire GPU", true);
            }
            BuildWheelMeshes();
        }

        /// <summary>
        /// Each accepted wheel gets a WheelVisual built from RCCP_TireMeshSetup's profile. Any
        /// setup or GPU failure restores what was built, disables the component and stops.
        /// </summary>
        void BuildWheelMeshes()
        {
            rebuildPending = false;
            var car = GetComponentInParent<RCCP_CarController>(true);
            // Computed once for all wheels, because the assigned material list is the same for
            // each of them.
            var usesMaterialNames = UsesRubberMaterialNames();
            CollectLodRenderers(car, out var lod0, out var lodRenderers);
            foreach (var wheel in car.GetComponentsInChildren<RCCP_WheelCollider>(true))
            {
                // Wheels without a model, or with alignment turned off, are never deformed, and
                // LateUpdate would reset them anyway.
                if (wheel.wheelModel == null || !wheel.alignWheels) continue;
                var filters = CollectWheelFilters(wheel.wheelModel, lod0, lodRenderers);
                RCCP_TireMeshSetup.WheelProfile profile;
                try
                {
                    profile = RCCP_TireMeshSetup.Build(wheel.wheelModel, filters, VisualRadius(wheel), rubberMaterials, usesMaterialNames);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception, this);
                    // Only wheels already added to the list are released here; the failing wheel
                    // has not created any clones yet.
                    ReleaseWheelMeshes();
                    enabled = false;
                    return;
                }
                var meshes = new List<TireMesh>();
                foreach (var meshProfile in profile.meshes)
                {
                    // Profile entries that are not marked for deformation keep their original
                    // shared mesh untouched.
                    if (!meshProfile.deform) continue;
                    var filter = meshProfile.filter;
                    var source = filter.sharedMesh;
                    if (source == null) continue;
                    // Deformation writes to a per-instance copy, so the shared source mesh asset
                    // and other cars using it stay unchanged.
                    var clone = Instantiate(source);
                    clone.name = source.name + " (Tire Deformation)";
                    // Only the CPU path rewrites vertex arrays from script, so only that path
                    // hints the mesh as frequently updated.
                    if (!gpuActive) clone.MarkDynamic();
                    var rest = meshProfile.rest;
                    var tireMesh = new TireMesh
                    {
                        filter = filter,
                        source = source,
                        clone = clone,
                        rest = rest,
                        vertices = gpuActive ? null : new Vector3[rest.Length],
                        weights = meshProfile.weights,
                        centers = meshProfile.centers
                    };
                    try
                    {
                        if (gpuActive)
                            tireMesh.gpu = new RCCP_TireGpuMesh(clone, source, deformationShader, meshProfile.weights, meshProfile.centers);
                    }
                    catch (Exception exception)
                    {
                        // The current wheel's meshes are not in the wheels list yet, so
                        // ReleaseWheelMeshes cannot see them; they are restored and freed here by
                        // hand.
                        Destroy(clone);
                        foreach (var created in meshes)
                        {
                            created.filter.sharedMesh = created.source;
                            created.gpu?.Dispose();
                            Destroy(created.clone);
                        }
                        Debug.LogException(exception, this);
                        ReleaseWheelMeshes();
                        enabled = false;
                        return;
                    }
                    meshes.Add(tireMesh);
                    // The clone goes onto the filter only after GPU setup succeeded, so a failed
                    // mesh never leaves a filter on a half-built clone.
                    filter.sharedMesh = clone;
                }
                // A wheel whose profile yielded no deformable meshes is still recorded, with an
                // empty mesh array.
                wheels.Add(new WheelVisual
                {
                    wheel = wheel,
                    meshes = meshes.ToArray(),
                    beadRatio = profile.beadRatio,
                    tireCount = profile.tireCount
                });
            }
            if (wheels.Count == 0)
                Debug.LogWarning("Tire deformation found no wheel models. Assign wheel models and readable LOD0 tire meshes.", this);
        }

        /// <summary>
        /// With no non-null assigned material, the result is true. With assigned materials, it
        /// stays true only when the list matches detectedRubberMaterials exactly, in the same
        /// order, so a list that was merely filled from detection still counts as name detection.
        /// </summary>
        bool UsesRubberMaterialNames()
        {
            if (rubberMaterials != null && rubberMaterials.Exists(material => material != null))
                return detectedRubberMaterials != null && rubberMaterials.SequenceEqual(detectedRubberMaterials);
            return true;
        }

        /// <summary>
        /// Collider radius scaled by the absolute world Y scale, for example 0.35 m × 1.2 = 0.42 m,
        /// so negative scale still gives a positive radius.
        /// </summary>
        static float VisualRadius(RCCP_WheelCollider wheel) => wheel.Radius * Mathf.Abs(wheel.transform.lossyScale.y);

        /// <summary>
        /// lod0 gathers the first-level renderers of every LODGroup in the car; lodRenderers
        /// gathers every renderer that appears at any LOD level.
        /// </summary>
        static void CollectLodRenderers(RCCP_CarController car, out HashSet<Renderer> lod0, out HashSet<Renderer> lodRenderers)
        {
            lod0 = new HashSet<Renderer>();
            lodRenderers = new HashSet<Renderer>();
            foreach (var group in car.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = group.GetLODs();
                if (lods.Length > 0)
                    foreach (var renderer in lods[0].renderers)
                        if (renderer != null) lod0.Add(renderer);
                foreach (var lod in lods)
                    foreach (var renderer in lod.renderers)
                        if (renderer != null) lodRenderers.Add(renderer);
            }
        }

        /// <summary>
        /// A filter is kept when its renderer is in some LOD0, or when it belongs to no LOD group
        /// and its name lacks the listed LOD prefixes. Higher-level LOD meshes are therefore never
        /// cloned or deformed.
        /// </summary>
        static MeshFilter[] CollectWheelFilters(Transform model, HashSet<Renderer> lod0, HashSet<Renderer> lodRenderers, bool authoring = false)
        {
            var filters = new List<MeshFilter>();
            foreach (var filter in model.GetComponentsInChildren<MeshFilter>(true))
            {
                // In authoring mode only activeSelf between the mesh and the model counts, so
                // inactive ancestors above the model do not exclude it.
                var filterIsActive = authoring ?
                    IsActiveUnderWheel(filter.transform, model) :
                    filter.gameObject.activeInHierarchy;
                // A filter without a MeshRenderer on the same object is skipped, because the LOD
                // checks are keyed by renderer.
                if (!filterIsActive || !filter.TryGetComponent<MeshRenderer>(out var renderer))
                    continue;
                if (lod0.Contains(renderer) || (!lodRenderers.Contains(renderer) && !filter.name.StartsWith("__RCCP_LOD", StringComparison.Ordinal) && !filter.name.StartsWith("LOD1", StringComparison.Ordinal) && !filter.name.StartsWith("LOD2", StringComparison.Ordinal)))
                    filters.Add(filter);
            }
            return filters.ToArray();
        }

        /// <summary>
        /// Expects mesh to be the model or a descendant of it; the model's own active flag is never
        /// checked.
        /// </summary>
        static bool IsActiveUnderWheel(Transform mesh, Transform model)
        {
            for (var transform = mesh; transform != model; transform = transform.parent)
                if (!transform.gameObject.activeSelf) return false;
            return true;
        }

        void LateUpdate()
        {
            if (rebuildPending)
            {
                BuildWheelMeshes();
                // BuildWheelMeshes disables the component on failure, and the rest of the frame
                // must not use the released meshes.
                if (!enabled) return;
            }
            if (gpuActive)
            {
                gpuCommands.Clear();
                gpuCommands.BeginSample(gpuSampler);
            }
            // Frame-rate independent easing. With response 15 at 60 fps the ratio is 1 − e^(−0.25)
            // ≈ 0.22, so compression covers about 22% of the remaining gap each frame.
            var ratio = 1f - Mathf.Exp(-Mathf.Max(1f, response) * Time.deltaTime);
            foreach (var visual in wheels)
            {
                var wheel = visual.wheel;
                if (wheel == null || wheel.wheelModel == null) continue;
                // Any wheel that is not live, not aligned, deflated or off the ground returns to
                // its rest shape.
                if (!wheel.IsLive || !wheel.alignWheels || wheel.deflated ||
                    !wheel.GetGroundHit(out var hit))
                {
                    ResetVisual(visual);
                    continue;
                }
                var contactNormal = hit.normal;
                // The normal must be finite with a length of at least about 0.707 before it is
                // normalized; a degenerate hit point or normal also resets the wheel.
                if (!Finite(contactNormal) || contactNormal.sqrMagnitude < 0.5f || !Finite(hit.point))
                {
                    ResetVisual(visual);
                    continue;
                }
                contactNormal.Normalize();
                var radius = VisualRadius(wheel);
                // Load is shared among the tires in the profile; for example, 4000 N over 2 tires
                // gives 2000 N each. Math.Max keeps a zero tire count from dividing by zero.
                var target = RCCP_TireDeformationMath.Compression(
                    wheel.NormalLoadN / Math.Max(1, visual.tireCount), pressureBar,
                    nominalPressureBar, tireStiffness, radius * maximumCompression);
                visual.compression += (target - visual.compression) * ratio;
                var driveModel = wheel.wheelModel;
                var center = driveModel.position;
                // The model's right axis serves as the axle direction for the lateral bulge.
                var axle = driveModel.right.normalized;
                // Only vertices within this distance of the ground plane are considered; at 0.35 m
                // radius the band is 0.21 m unless compression exceeds 0.07 m.
                var band = RCCP_TireDeformationMath.ContactBand(radius, visual.compression);
                foreach (var tire in visual.meshes)
                {
                    // A destroyed filter, or one whose mesh was swapped away from the clone, for
                    // example by PrepareDetachedWheel, is left alone.
                    if (tire.filter == null || tire.filter.sharedMesh != tire.clone) continue;
                    var toWorld = tire.filter.transform.localToWorldMatrix;
                    var toLocal = tire.filter.transform.worldToLocalMatrix;
                    // Multiplying by the transpose makes Dot(localPoint, localNormal) + localPlane
                    // equal the world signed distance of that point from the contact plane. The
                    // band test below therefore runs in local space without transforming every
                    // vertex.
                    var localNormal = toWorld.transpose.MultiplyVector(contactNormal);
                    var localPlane = Vector3.Dot(toWorld.MultiplyPoint3x4(Vector3.zero) - hit.point, contactNormal);
                    // Skip tires whose contact state has not changed since the last update.
                    if (tire.cached &&
                        (tire.lastNormal - localNormal).sqrMagnitude < 1e-10f &&
                        Math.Abs(tire.lastCompression - visual.compression) < 1e-5f &&
                        Math.Abs(tire.lastPlane - localPlane) < 1e-5f &&
                        tire.lastRadius == radius && tire.lastBulge == sidewallBulge)
                        continue;
                    if (gpuActive)
                    {
                        // Only queues work; nothing runs until the buffer executes after all
                        // wheels are processed.
                        tire.gpu.Enqueue(gpuCommands, toWorld, toLocal, contactNormal, axle,
                            hit.point, center, radius, visual.compression, sidewallBulge,
                            visual.beadRatio);
                    }
                    else
                    {
                        // Every vertex is written, either at its rest position or displaced, so
                        // the scratch array never keeps values from an earlier frame.
                        for (var index = 0; index < tire.rest.Length; index++)
                        {
                            // Unweighted vertices and vertices outside the contact band keep their rest position.
                            if (tire.weights[index] <= 0f ||
                                Vector3.Dot(tire.rest[index], localNormal) + localPlane >= band)
                            {
                                tire.vertices[index] = tire.rest[index];
                                continue;
                            }
                            // Displacement is computed in world space and converted back as a
                            // local vector, so non-uniform filter scale is handled by the matrix.
                            var worldPoint = toWorld.MultiplyPoint3x4(tire.rest[index]);
                            var deformedWorld = RCCP_TireDeformationMath.Deform(
                                worldPoint, center, contactNormal, axle, hit.point,
                                radius, visual.compression, sidewallBulge, visual.beadRatio, tire.centers[index]);
                            tire.vertices[index] = tire.rest[index] + toLocal.MultiplyVector(deformedWorld - worldPoint);
                        }
                        // Normals, tangents and bounds are rebuilt after each write so that
                        // lighting and culling follow the flattened shape.
                        tire.clone.vertices = tire.vertices;
                        tire.clone.RecalculateNormals();
                        tire.clone.RecalculateTangents();
                        tire.clone.RecalculateBounds();
                    }
                    // Stores the inputs that the skip test above compares against on the next
                    // frame.
                    tire.lastNormal = localNormal;
                    tire.lastCompression = visual.compression;
                    tire.lastPlane = localPlane;
                    tire.lastRadius = radius;
                    tire.lastBulge = sidewallBulge;
                    tire.cached = true;
                }
            }
            if (gpuActive)
            {
                gpuCommands.EndSample(gpuSampler);
                // One execution per frame covers every tire on every wheel, wrapped in a single
                // profiler sample.
                Graphics.ExecuteCommandBuffer(gpuCommands);
            }
        }

        static bool Finite(Vector3 value) =>
            RCCP_TireDeformationMath.Finite(value.x) &&
            RCCP_TireDeformationMath.Finite(value.y) &&
            RCCP_TireDeformationMath.Finite(value.z);

        /// <summary>
        /// Returns at once when compression is already exactly zero, so wheels that stay off the
        /// ground cost nothing. Otherwise it restores every mesh of the wheel.
        /// </summary>
        static void ResetVisual(WheelVisual visual)
        {
            if (visual.compression == 0f) return;
            visual.compression = 0f;
            foreach (var tire in visual.meshes)
            {
                if (tire.clone == null) continue;
                if (tire.gpu != null)
                    tire.gpu.Restore();
                else
                {
                    // The CPU path copies rest positions and the source mesh's normals, tangents
                    // and bounds back onto the clone.
                    tire.clone.vertices = tire.rest;
                    tire.clone.normals = tire.source.normals;
                    tire.clone.tangents = tire.source.tangents;
                    tire.clone.bounds = tire.source.bounds;
                }
                // Clearing the cache forces the next contact to deform the mesh again even if its
                // inputs match the old ones.
                tire.cached = false;
            }
        }

        /// <summary>
        /// Meshes go back to rest shape, but the clones stay on the filters and are reused if the
        /// component is enabled again.
        /// </summary>
        void OnDisable()
        {
            foreach (var visual in wheels) ResetVisual(visual);
        }

        /// <summary>
        /// A filter is given its source back only if it still shows this component's clone; filters
        /// changed elsewhere keep their mesh.
        /// </summary>
        void ReleaseWheelMeshes()
        {
            gpuCommands?.Clear();
            foreach (var visual in wheels)
            {
                foreach (var tire in visual.meshes)
                {
                    if (tire.filter != null && tire.filter.sharedMesh == tire.clone)
                        tire.filter.sharedMesh = tire.source;
                    tire.gpu?.Dispose();
                    if (tire.clone != null) Destroy(tire.clone);
                }
            }
            wheels.Clear();
        }

        void OnDestroy()
        {
            ReleaseWheelMeshes();
            // The command buffer outlives mesh rebuilds, so it is freed only here.
            gpuCommands?.Dispose();
        }

        /// <summary>
        /// Meant for a wheel object separated from the car: any filter still sharing one of this
        /// component's clones gets the source mesh back. This keeps it from showing the deformation
        /// or holding a mesh that ReleaseWheelMeshes later destroys. Every filter is checked
        /// against every tire mesh.
        /// </summary>
        public void PrepareDetachedWheel(GameObject detachedWheel)
        {
            if (detachedWheel == null) return;
            // Point detached filters back at their source meshes.
            foreach (var filter in detachedWheel.GetComponentsInChildren<MeshFilter>(true))
            {
                foreach (var visual in wheels)
                    foreach (var tire in visual.meshes)
                        if (filter.sharedMesh == tire.clone) filter.sharedMesh = tire.source;
            }
        }

        /// <summary>
        /// Prints per-wheel pressure, load and eased compression; compression is stored in metres
        /// and shown in millimetres, so 0.0085 prints as 8.50 mm.
        /// </summary>
        [ContextMenu("Log Tire Measurements")]
        public void LogMeasurements()
        {
            foreach (var visual in wheels)
            {
                if (visual.wheel == null) continue;
                Debug.Log($"Tire prototype | {visual.wheel.name} | {pressureBar:F2} bar | {visual.wheel.NormalLoadN:F0} N | {visual.compression * 1000f:F2} mm", this);
            }
        }

        /// <summary>
        /// Per-mesh state: the filter, its source and clone, the profile's rest positions with
        /// per-vertex weights and centers, and the last inputs for the skip test.
        /// </summary>
        sealed class TireMesh
        {
            public MeshFilter filter;
            public Mesh source, clone;
            public Vector3[] rest, vertices;
            public float[] weights, centers;
            public bool cached;
            public Vector3 lastNormal;
            public float lastCompression, lastPlane, lastRadius, lastBulge;
            public RCCP_TireGpuMesh gpu;
        }

        /// <summary>
        /// The eased compression in metres is shared by all meshes of the wheel; beadRatio and
        /// tireCount come from the setup profile.
        /// </summary>
        sealed class WheelVisual
        {
            public RCCP_WheelCollider wheel;
            public TireMesh[] meshes;
            public float compression;
            public float beadRatio;
            public int tireCount;
        }
    }

    /// <summary>
    /// Deterministic radial tire profile. Pressure stiffens the visual tire, load increases
    /// compression, and the lower sidewall expands slightly as the tire flattens.
    /// </summary>
    public static class RCCP_TireDeformationMath
    {
        /// <summary>
        /// Returns 0 for any non-finite or non-positive input. Otherwise the result is load /
        /// stiffness × nominal / pressure, capped at limit. Example: 2000 N at 200000 N/m and 2.2
        /// bar nominal gives 0.010 m at 2.2 bar and 0.020 m at 1.1 bar. With a 0.42 m radius and
        /// 0.12 maximum compression, the cap is 0.0504 m.
        /// </summary>
        public static float Compression(float load, float pressure, float nominalPressure,
            float stiffness, float limit)
        {
            if (!Finite(load) || !Finite(pressure) || !Finite(nominalPressure) ||
                !Finite(stiffness) || !Finite(limit) ||
                load <= 0f || pressure <= 0f || nominalPressure <= 0f || stiffness <= 0f || limit <= 0f) return 0f;
            // The visual spring is independent of suspension strength / vehicle mass.
            return (float)Math.Min(limit, (double)load / stiffness *
                nominalPressure / Math.Max(0.4f, pressure));
        }

        /// <summary>
        /// Moves one world-space point against the contact normal by up to the compression. The
        /// move is full at or below the compression depth and fades out at the contact band. It
        /// fades radially from the bead ratio to the rim, and a lateral bulge along the axle is
        /// added. The final step clamps the point so it never ends up below the contact plane.
        /// </summary>
        public static Vector3 Deform(Vector3 point, Vector3 center, Vector3 normal,
            Vector3 axle, Vector3 contact, float radius, float compression, float bulgeRatio,
            float beadRatio = 0.67f, float axleCenterRatio = 0f)
        {
            if (compression <= 0f || radius <= 0f) return point;
            var planeDistance = Vector3.Dot(point - contact, normal);
            // The band is capped at the wheel center's height above the plane, so the upper half
            // of the tire is never pulled.
            var contactBand = Math.Min(ContactBand(radius, compression), Vector3.Dot(center - contact, normal));
            // Requiring band > compression keeps the contactFactor denominator positive.
            if (contactBand <= compression || planeDistance >= contactBand) return point;
            var localPoint = point - center;
            var axleOffset = Vector3.Dot(localPoint, axle);
            var radial = localPoint - axle * axleOffset;
            // Distance from the axle line relative to the radius; points inside the bead ratio,
            // such as rim or hub, stay fixed.
            var radiusRatio = radial.magnitude / radius;
            if (radiusRatio <= beadRatio) return point;
            var edge = Smooth((radiusRatio - beadRatio) / Math.Max(0.05f, 1.05f - beadRatio));
            // Peaks at 1 when edge is 0.5. For example, with beadRatio 0.67 and radiusRatio 0.9,
            // edge ≈ 0.655 and lateralBend ≈ 0.90.
            var lateralBend = 4f * edge * (1f - edge);
            var contactFactor = Smooth((contactBand - planeDistance) / (contactBand - compression));
            var radiusFactor = Smooth((radiusRatio - beadRatio) / Math.Max(0.01f, 1f - beadRatio));
            // Signed lateral offset from the given axle center, measured in quarter-radius units
            // and clamped to [−1, 1]. It sets which way along the axle a vertex bulges, and how
            // strongly.
            var bodyCenterErrorRatio = Math.Max(-1f, Math.Min(1f, (axleOffset / radius - axleCenterRatio) / 0.25f));
            var bulge = compression * bulgeRatio * contactFactor * lateralBend;
            var displacement = axle * (bodyCenterErrorRatio * bulge)
                - normal * (compression * contactFactor * radiusFactor);
            var newPlaneDistance = planeDistance + Vector3.Dot(displacement, normal);
            // Any move that would cross the contact plane is cut back so the point ends exactly on
            // it.
            if (newPlaneDistance < 0f) displacement -= normal * newPlaneDistance;
            return point + displacement;
        }

        public static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        public static float ContactBand(float radius, float compression) =>
            Math.Max(radius * 0.6f, compression * 3f);

        /// <summary>
        /// Cubic smoothstep of the input clamped to [0, 1]: 0 maps to 0, 0.5 to 0.5 and 1 to 1,
        /// with zero slope at both ends.
        /// </summary>
        static float Smooth(float value)
        {
            value = Math.Max(0f, Math.Min(1f, value));
            return value * value * (3f - 2f * value);
        }
    }

    /// <summary>Compute-buffer owner for one read-only Unity mesh surface.</summary>
    internal sealed class RCCP_TireGpuMesh : IDisposable
    {
        /// <summary>
        /// Fourteen floats per vertex, 56 bytes, which matches the rest buffer stride; shape packs
        /// the profile weight and center for the kernels.
        /// </summary>
        struct RestVertex
        {
            public Vector3 position, normal;
            public Vector4 tangent;
            public Vector2 uv;
            public Vector2 shape;
        }

        readonly ComputeShader shader;
        readonly int count;
        readonly int stride;
        readonly int positionOffset;
        readonly int normalOffset;
        readonly int tangentOffset;
        readonly int deformKernel;
        readonly int frameKernel;
        readonly int normalKernel;
        readonly int restoreKernel;
        /// <summary>
        /// Set in BuildAdjacency and used to size the triangle dispatch.
        /// </summary>
        int triangleCount;
        GraphicsBuffer vertexBuffer;
        ComputeBuffer restBuffer;
        ComputeBuffer indexBuffer;
        ComputeBuffer rangeBuffer;
        ComputeBuffer adjacencyBuffer;
        ComputeBuffer frameBuffer;

        /// <summary>
        /// Kernels read the clone's raw vertex buffer at fixed byte offsets, so position, normal
        /// and tangent must be float32 in stream 0. Any other layout throws before any buffer is
        /// created.
        /// </summary>
        internal RCCP_TireGpuMesh(Mesh mesh, Mesh source, ComputeShader shader, float[] weights, float[] centers)
        {
            this.shader = shader;
            count = mesh.vertexCount;
            foreach (var attribute in new[] {
                UnityEngine.Rendering.VertexAttribute.Position, UnityEngine.Rendering.VertexAttribute.Normal, UnityEngine.Rendering.VertexAttribute.Tangent })
            {
                if (!mesh.HasVertexAttribute(attribute) ||
                    mesh.GetVertexAttributeStream(attribute) != 0 ||
                    mesh.GetVertexAttributeFormat(attribute) != UnityEngine.Rendering.VertexAttributeFormat.Float32 ||
                    mesh.GetVertexAttributeDimension(attribute) != (attribute == UnityEngine.Rendering.VertexAttribute.Tangent ? 4 : 3))
                    throw new InvalidOperationException(
                        "Tire compute requires float position, normal and tangent data in stream zero: " + mesh.name);
            }
            stride = mesh.GetVertexBufferStride(0);
            positionOffset = mesh.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.Position);
            normalOffset = mesh.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.Normal);
            tangentOffset = mesh.GetVertexAttributeOffset(UnityEngine.Rendering.VertexAttribute.Tangent);
            deformKernel = shader.FindKernel("DeformVertices");
            frameKernel = shader.FindKernel("TriangleFrames");
            normalKernel = shader.FindKernel("VertexFrames");
            restoreKernel = shader.FindKernel("RestoreVertices");
            try
            {
                // Rest data is read from the source mesh rather than the clone.
                var positions = source.vertices;
                var normals = source.normals;
                var tangents = source.tangents;
                var uvs = source.uv;
                // Every rest vertex needs normal, tangent and UV0, because the restore kernel
                // copies them back into the vertex buffer.
                if (normals.Length != count || tangents.Length != count || uvs.Length != count)
                    throw new InvalidOperationException("Tire compute requires normals, tangents and UV0: " + mesh.name);
                var rest = new RestVertex[count];
                for (var index = 0; index < count; index++)
                    rest[index] = new RestVertex
                    {
                        position = positions[index], normal = normals[index],
                        tangent = tangents[index], uv = uvs[index],
                        shape = new Vector2(weights[index], centers[index])
                    };
                restBuffer = new ComputeBuffer(count, 56);
                restBuffer.SetData(rest);
                BuildAdjacency(source.triangles);
                // The raw target must be set before the upload so that GetVertexBuffer returns a
                // buffer the compute kernels can bind. Passing false to UploadMeshData keeps the
                // CPU-side data.
                mesh.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
                mesh.UploadMeshData(false);
                vertexBuffer = mesh.GetVertexBuffer(0);
                var bounds = mesh.bounds;
                // Pad the bounds so the wheel stays visible after the GPU moves its vertices.
                bounds.Expand(bounds.size.magnitude);
                // Expand grows the size by the given amount; for a box of 0.7 × 0.7 × 0.25 m, each
                // side grows by about 0.51 m.
                mesh.bounds = bounds;
            }
            catch
            {
                // Frees whatever buffers were already created, then rethrows so that
                // BuildWheelMeshes restores the meshes and disables the component.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Builds a compact per-vertex list of the triangles that use each vertex. ranges holds
        /// (start, count) and adjacency holds triangle indices. For triangles [0,1,2, 2,1,3],
        /// ranges become (0,1),(1,2),(3,2),(5,1) and adjacency becomes [0,0,1,0,1,1].
        /// </summary>
        void BuildAdjacency(int[] triangles)
        {
            triangleCount = triangles.Length / 3;
            var sizes = new int[count];
            foreach (var vertex in triangles) sizes[vertex]++;
            var ranges = new Vector2Int[count];
            var cursor = new int[count];
            var offset = 0;
            for (var vertex = 0; vertex < count; vertex++)
            {
                ranges[vertex] = new Vector2Int(offset, sizes[vertex]);
                cursor[vertex] = offset;
                offset += sizes[vertex];
            }
            var adjacency = new int[triangles.Length];
            for (var index = 0; index < triangles.Length; index++)
                adjacency[cursor[triangles[index]]++] = index / 3;
            indexBuffer = new ComputeBuffer(triangles.Length, sizeof(int));
            indexBuffer.SetData(triangles);
            // Eight bytes per entry, matching Vector2Int.
            rangeBuffer = new ComputeBuffer(count, 8);
            rangeBuffer.SetData(ranges);
            adjacencyBuffer = new ComputeBuffer(adjacency.Length, sizeof(int));
            adjacencyBuffer.SetData(adjacency);
            // One 36-byte slot per triangle: the triangle kernel writes it, and the vertex kernel
            // reads it through the adjacency lists.
            frameBuffer = new ComputeBuffer(triangleCount, 36);
        }

        /// <summary>
        /// Sets the vertex layout and the shared buffers for one kernel; buffers bind per kernel,
        /// so each dispatch calls this again.
        /// </summary>
        void Bind(UnityEngine.Rendering.CommandBuffer commands, int kernel)
        {
            commands.SetComputeIntParam(shader, "_VertexCount", count);
            commands.SetComputeIntParam(shader, "_Stride", stride);
            commands.SetComputeIntParam(shader, "_PositionOffset", positionOffset);
            commands.SetComputeIntParam(shader, "_NormalOffset", normalOffset);
            commands.SetComputeIntParam(shader, "_TangentOffset", tangentOffset);
            commands.SetComputeBufferParam(shader, kernel, "_Vertices", vertexBuffer);
            commands.SetComputeBufferParam(shader, kernel, "_Rest", restBuffer);
        }

        /// <summary>
        /// Queues the deform kernel and then, only when the tire is compressed, the triangle-frame
        /// and vertex-frame kernels. The order matters, because each kernel reads what the previous
        /// one wrote. Each dispatch uses groups of 128, so 1000 vertices need 8 groups.
        /// </summary>
        internal void Enqueue(UnityEngine.Rendering.CommandBuffer commands,
            Matrix4x4 toWorld, Matrix4x4 toLocal, Vector3 normal, Vector3 axle,
            Vector3 contact, Vector3 center, float radius, float compression,
            float bulge, float beadRatio)
        {
            Bind(commands, deformKernel);
            commands.SetComputeMatrixParam(shader, "_ToWorld", toWorld);
            commands.SetComputeMatrixParam(shader, "_ToLocal", toLocal);
            commands.SetComputeVectorParam(shader, "_ContactNormal", normal);
            commands.SetComputeVectorParam(shader, "_Axle", axle);
            commands.SetComputeVectorParam(shader, "_Contact", contact);
            commands.SetComputeVectorParam(shader, "_Center", center);
            commands.SetComputeVectorParam(shader, "_Shape", new Vector4(radius, compression, bulge, 0f));
            commands.SetComputeFloatParam(shader, "_BeadRatio", beadRatio);
            commands.DispatchCompute(shader, deformKernel, (count + 127) / 128, 1, 1);
            // Uncompressed tires keep their rest normals and tangents.
            if (compression <= 0f) return;
            Bind(commands, frameKernel);
            commands.SetComputeIntParam(shader, "_TriangleCount", triangleCount);
            commands.SetComputeBufferParam(shader, frameKernel, "_Indices", indexBuffer);
            commands.SetComputeBufferParam(shader, frameKernel, "_Frames", frameBuffer);
            commands.DispatchCompute(shader, frameKernel, (triangleCount + 127) / 128, 1, 1);
            Bind(commands, normalKernel);
            commands.SetComputeBufferParam(shader, normalKernel, "_Ranges", rangeBuffer);
            commands.SetComputeBufferParam(shader, normalKernel, "_Adjacency", adjacencyBuffer);
            commands.SetComputeBufferParam(shader, normalKernel, "_Frames", frameBuffer);
            commands.DispatchCompute(shader, normalKernel, (count + 127) / 128, 1, 1);
        }

        /// <summary>
        /// Runs right away through its own short-lived command buffer rather than the per-frame
        /// one, so the rest shape returns even in a frame with no queued work.
        /// </summary>
        internal void Restore()
        {
            using var commands = new UnityEngine.Rendering.CommandBuffer { name = "Restore Tire GPU" };
            Bind(commands, restoreKernel);
            commands.DispatchCompute(shader, restoreKernel, (count + 127) / 128, 1, 1);
            Graphics.ExecuteCommandBuffer(commands);
        }

        /// <summary>
        /// The vertex buffer obtained from the mesh is a separate GraphicsBuffer object and is
        /// disposed here along with the compute buffers; null checks allow disposal after a partial
        /// construction.
        /// </summary>
        public void Dispose()
        {
            vertexBuffer?.Dispose();
            restBuffer?.Dispose();
            indexBuffer?.Dispose();
            rangeBuffer?.Dispose();
            adjacencyBuffer?.Dispose();
            frameBuffer?.Dispose();
        }
    }
}
