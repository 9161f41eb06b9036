/*
 * Fakes headlight beams and a pool of light on the road for one vehicle. LateUpdate builds the
 * beams lazily through EnsureBuilt: each low-beam or high-beam RCCP_Light that has a Light gets a
 * mesh object in one scene-level container. Each frame it then resolves a camera and culls by
 * distance, lamp state and a shared budget. DriveCones and DrivePool then write per-renderer
 * property blocks scaled by lamp brightness, distance fade and view or surface fade. The pool is a
 * quad or a URP decal, placed from throttled raycasts. Static state (camera, container, pipeline
 * check, hit buffer) is shared by all instances and reset on subsystem registration.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Fake volumetric headlight cones. A cheap fake: there is no scattering and no fog integration.
    /// Each headlight gets a mesh whose edge fade forms the beam silhouette, and the vehicle gets a pool of light
    /// on the road ahead. Brightness follows the live intensity of the real lamps.
    /// </summary>
    [AddComponentMenu("ValvoLor Games/Realistic Car Controller Pro 2/Misc/RCCP Light Cones")]
    [MovedFrom(true, sourceNamespace: "")]
    public class RCCP_LightCones : MonoBehaviour
    {
        /// <summary>
        /// Shader.Find looks this name up as the last fallback for both the cone material and the
        /// quad pool material.
        /// </summary>
        public const string ShaderName = "ValvoLor Games/RCCP/Light Cone";
        public const string DecalShaderName = "ValvoLor Games/RCCP/Light Splash Decal";

        [Header("Camera")]
        [Tooltip("The camera that the code uses to fade and cull the beams. If this slot is empty, the code uses the active camera of RCCP_SceneManager, then Camera.main.")]
        public Camera cameraOverride = null;

        [Header("Beam shape")]

        [Tooltip("Sets how far each beam reaches from the lamp, in meters. After a change at runtime, call Rebuild().")]
        [Min(0f)]
        public float coneLength = 14f;

        [Tooltip("Sets the beam radius at the lamp, in meters. A headlight is a lens, not a point. A sharp tip at the lamp causes aliasing and makes the base of the beam shimmer.")]
        [Min(0f)]
        public float coneStartRadius = 0.12f;

        [Tooltip("Sets the beam radius at the far end, in meters. A higher value gives a wide, soft flood light. A lower value gives a narrow spot.")]
        [Min(0f)]
        public float coneEndRadius = 2.2f;

        [Tooltip("Sets the number of segments around the beam axis. A higher value makes the beam rounder but adds vertices.")]
        [Range(3, 48)]
        public int radialSegments = 16;

        [Tooltip("Sets the number of rings along the beam. With more than 1 ring, the brightness follows Falloff Power along the beam. With 1 ring, the brightness changes linearly.")]
        [Range(1, 12)]
        public int lengthSegments = 3;

        [Tooltip("Sets the shape of the brightness ramp from the lamp to the beam end. A value of 1 gives a linear ramp. A higher value keeps more of the brightness near the lamp.")]
        [Range(0.1f, 6f)]
        public float falloffPower = 1.6f;

        [Header("Look")]

        [Tooltip("Sets the beam color. A warm white looks like a halogen headlight. A pure white looks like an HID or LED headlight. The ground pool uses this color too.")]
        public Color coneTint = new Color(1f, 0.96f, 0.85f, 1f);

        [Tooltip("Multiplies the beam brightness. The live brightness of the real lamp also scales the beam. The beams are additive, so the default value is low. Typical range: 0.5–1 in a scene without strong post-exposure.")]
        [Range(0f, 4f)]
        public float coneIntensity = 0.1f;

        [Tooltip("Sets how fast the beam fades toward its silhouette edges. The fade makes the hollow cone look like a volume of light. A value of 0 gives a hard-edged shell.")]
        [Range(0f, 8f)]
        public float edgeSoftness = 5f;

        [Tooltip("Multiplies the beam brightness when the camera looks into the lamp from the front. The fade decreases the additive glare but keeps oncoming headlights visible. 0 = no beam from the front, 1 = no fade.")]
        [Range(0f, 1f)]
        public float frontFade = 0.5f;

        [Tooltip("Sets how sharply the beam fades where it meets solid geometry. A higher value gives a shorter fade. The fade works only if the camera renders a depth texture.")]
        [Range(0.01f, 3f)]
        public float softFadeFactor = 1f;

        [Header("Ground pool")]

        [Tooltip("Selects how the ground pool renders. Quad always uses a flat mesh. Auto (recommended) and Decal use a URP decal projector if the active renderer has a Decal Renderer Feature and is not deferred. Otherwise the pool uses the quad. A decal follows curbs and road camber and also lights the vehicles ahead.")]
        public GroundMode groundMode = GroundMode.Auto;

        [Tooltip("If on, the code draws a pool of light on the road ahead of the vehicle. The pool is the main sign that the headlights are on. Without the pool, the beams alone look like fog.")]
        public bool groundPoolEnabled = true;

        [Tooltip("Sets the width of the ground pool across the road, in meters.")]
        [Min(0f)]
        public float poolWidth = 8f;

        [Tooltip("Sets the length of the ground pool along the road, in meters.")]
        [Min(0f)]
        public float poolLength = 17f;

        [Tooltip("Sets the distance in meters from the vehicle to the center of the ground pool.")]
        public float poolForwardOffset = 10f;

        [Tooltip("Multiplies the brightness of the ground pool. The live brightness of the brightest headlight also scales the pool. As for the beams, the default value is low. The response is linear over the full range in quad and decal mode. In decal mode, the projector fade carries values up to 1 and the decal shader carries the rest.")]
        [Range(0f, 4f)]
        public float poolIntensity = 0.2f;

        [Tooltip("Sets the shape of the pool fade from the center to the edge. A value of 1 gives a linear fade. A higher value keeps a smaller bright center.")]
        [Range(0.1f, 6f)]
        public float poolFalloffPower = 1.5f;

        [Tooltip("Sets the grid resolution of the quad pool mesh. The fade is stored in vertex colors, so a higher value gives a smoother fade. The decal pool does not use this value.")]
        [Range(2, 32)]
        public int poolGridSegments = 24;

        [Tooltip("Selects the layers that count as road when the pool casts rays down to find the ground.")]
        public LayerMask groundMask = ~0;

        [Tooltip("Sets the time in seconds between the ground raycasts of the pool. The raycast updates only the road height and tilt. The pool still follows the vehicle every frame. A higher value costs less and is safe on flat streets. If pools move onto curbs or ramps late, decrease the value. At 0, the pool casts a ray every frame.")]
        [Range(0f, 0.5f)]
        public float groundRaycastIntervalSeconds = 0.1f;

        [Header("Culling")]

        [Tooltip("Sets the camera distance in meters at which the beams and the ground pool start to fade out. The fade ends at Cull Distance Meters.")]
        [Min(0f)]
        public float fadeStartMeters = 45f;

        [Tooltip("Sets the camera distance in meters beyond which the code does not draw the beams or the ground pool. Set a value higher than Fade Start Meters. If the value is not higher, the beams disappear with no fade.")]
        [Min(1f)]
        public float cullDistanceMeters = 70f;

        [Tooltip("Sets the lamp brightness, as a fraction of its own maximum, below which the code skips the beam. The ground pool uses the same limit.")]
        [Range(0f, 1f)]
        public float minLampIntensity = 0.05f;

        [Header("Real headlights")]

        [Tooltip("If on, the code disables the real headlight Light components, so only the fake beams light the scene. The lens emission still glows, because RCCP_Light still writes the intensity. Each lamp frees one realtime light slot. If off (default), the real headlights stay as they are. Disabling or removing this component restores the real lights. At runtime, call SetRealHeadlightsDisabled().")]
        public bool disableRealHeadlights = false;

        [Header("Materials")]

        [Tooltip("The material for the beams. If this slot is empty, the code uses Light Cone Material from RCCP_Settings. If the settings slot is also empty, the code creates a material from the Light Cone shader, which can fail in a build.")]
        public Material coneMaterial = null;

        [Tooltip("The material for the quad ground pool. If this slot is empty, the code uses Light Pool Material from RCCP_Settings. If the settings slot is also empty, the code creates a material from the Light Cone shader with the edge fade off.")]
        public Material poolMaterial = null;

        [Tooltip("The template material for the decal pool (the additive Light Splash Decal shader). Only Decal and Auto mode on URP use it. The code tints a runtime copy with Cone Tint. If this slot is empty, the code uses Light Pool Decal Material from RCCP_Settings. If both are empty, the pool uses the quad.")]
        public Material decalMaterialTemplate = null;

        // Shader property ids
        protected static readonly int TintColorId = Shader.PropertyToID("_TintColor");
        /// <summary>
        /// Both the cone renderers and the quad pool write their brightness through this one
        /// property.
        /// </summary>
        protected static readonly int IntensityId = Shader.PropertyToID("_Intensity");
        protected static readonly int EdgeSoftnessId = Shader.PropertyToID("_EdgeSoftness");
        protected static readonly int InvFadeId = Shader.PropertyToID("_InvFade");
        /// <summary>
        /// Global keyword, so turning it on or off affects every material that uses it, not just
        /// this vehicle's beams.
        /// </summary>
        protected const string SoftFadeKeyword = "_SOFTFADE_ON";

        // Camera resolution is shared across all cone instances - refreshed at most once per second so we
        // do not hit FindAnyObjectByType / Camera.main every frame for every headlight.
        private const float CameraRefreshSeconds = 1f;
        /// <summary>
        /// The last camera found by ResolveCamera, shared by every instance. An instance with
        /// cameraOverride set neither reads nor updates it.
        /// </summary>
        private static Camera _sharedCamera = null;
        /// <summary>
        /// Cached once found. It is searched again only while null, so a destroyed scene manager is
        /// looked up again on the next refresh.
        /// </summary>
        private static RCCP_SceneManager _sceneManager = null;
        /// <summary>
        /// Unscaled time after which the next ResolveCamera call searches again. At 0 the first
        /// call always searches.
        /// </summary>
        private static float _nextCameraRefreshAt = 0f;
        /// <summary>
        /// One hit buffer shared by all instances for RoadRaycast. A ray that hits more than 16
        /// colliders reports only the hits that fit.
        /// </summary>
        private static readonly RaycastHit[] RoadHits = new RaycastHit[16];

        // Ground pool tuning. The quad hovers 5 cm above the road so it does not z-fight the asphalt.
        // The rays reject hits that disagree with the road under the vehicle, so the pool tracks camber
        // and banking but does not climb curbs or walls.
        private const float GroundHoverMeters = 0.05f;
        /// <summary>
        /// Ray origins sit 2 m above the road along the vehicle normal and reach 12 m down, so they
        /// find road from 2 m above to 10 m below the vehicle's road plane.
        /// </summary>
        private const float GroundRayUpMeters = 2f;
        private const float GroundRayLengthMeters = 12f;
        private const float CarGroundRayLengthMeters = 3f;
        /// <summary>
        /// A dot of the surface normal with the vehicle's road normal at or above this gives full
        /// pool brightness.
        /// </summary>
        private const float SurfaceAgreeFullDot = 0.985f;
        /// <summary>
        /// At or below this dot the pool fades out completely. Between the two, the fade ramps
        /// linearly: a dot of 0.9255 gives 0.5.
        /// </summary>
        private const float SurfaceAgreeNoneDot = 0.866f;
        /// <summary>
        /// _surfaceFade moves at this rate in unscaled time, so a full fade from 1 to 0 takes 0.2
        /// s.
        /// </summary>
        private const float SurfaceFadePerSecond = 5f;
        /// <summary>
        /// Height of the forward obstacle ray above the road point under the vehicle.
        /// </summary>
        private const float ForwardProbeHeightMeters = 0.6f;

        // Ground decal pool. 128px covers the 8 x 17 m pool at roughly 16 px per meter.
        private const int DecalTintTextureSize = 128;
        /// <summary>
        /// The decal projector sits this far above the pool point, with a volume DecalDepthMeters
        /// deep.
        /// </summary>
        private const float DecalHoverMeters = 3f;
        private const float DecalDepthMeters = 6f;
        /// <summary>
        /// Texture slot on the decal material that receives the baked elliptical tint texture.
        /// </summary>
        private static readonly int DecalBaseMapId = Shader.PropertyToID("Base_Map");
        private static readonly int DecalIntensityId = Shader.PropertyToID("_Intensity");

        /// <summary>Selects how the ground pool renders.</summary>
        public enum GroundMode
        {
            Quad = 0,
            Decal = 1,
            Auto = 2
        }

        /// <summary>
        /// Per-headlight record: the source lamp, its Light, and the beam object, renderer and mesh
        /// that this component owns.
        /// </summary>
        protected class Cone
        {
            public RCCP_Light rccpLight;
            public Light unityLight;
            public Transform tf;
            public MeshRenderer renderer;
            public Mesh mesh;
            /// <summary>
            /// Fallback maximum brightness, taken from RCCP_Light.intensity at build time.
            /// LampIntensity01 uses it only when rccpLight is gone.
            /// </summary>
            public float referenceIntensity = 1f;

            // Whether the real Light component was enabled before this component touched it.
            public bool realLightWasEnabled = true;
        }

        /// <summary>
        /// Filled by EnsureBuilt, emptied by Rebuild and OnDestroy. Index 0 doubles as the check
        /// that the shared container still exists.
        /// </summary>
        protected readonly List<Cone> _cones = new List<Cone>();
        protected RCCP_CarController _car;
        /// <summary>
        /// One block reused for every renderer. Each write starts with GetPropertyBlock, so values
        /// set elsewhere on that renderer are kept.
        /// </summary>
        protected MaterialPropertyBlock _mpb;
        protected Material _runtimeConeMaterial;
        /// <summary>
        /// Stays false while no RCCP_Light or no material is found, so EnsureBuilt retries every
        /// frame until it succeeds.
        /// </summary>
        protected bool _built = false;
        /// <summary>
        /// Guards against trimming twice and against restoring lights that were never trimmed.
        /// </summary>
        private bool _realLightsTrimmed = false;

        // Ground pool.
        protected Transform _poolTf;
        protected MeshRenderer _poolRenderer;
        protected Mesh _poolMesh;
        protected Material _runtimePoolMaterial;
        /// <summary>
        /// Pool pose computed by UpdateGroundPose. The quad copies it each frame and the decal
        /// derives its own pose from _poolPos.
        /// </summary>
        protected Quaternion _poolRot = Quaternion.identity;
        protected Vector3 _poolPos;
        /// <summary>
        /// Becomes true after the first under-vehicle ray hits, and only Rebuild sets it back to
        /// false.
        /// </summary>
        protected bool _poolPosValid;
        private Vector3 _groundNormal = Vector3.up;
        /// <summary>
        /// Unscaled time of the next ground probe. At 0 the first call always probes.
        /// </summary>
        private float _nextGroundRayAt;
        private Vector3 _groundPoint;
        /// <summary>
        /// Target set by each probe. 0 when the road under or ahead of the vehicle is missing or
        /// disagrees, 1 when all rays agree.
        /// </summary>
        private float _surfaceFadeTarget = 1f;
        /// <summary>
        /// Smoothed value that moves toward the target every frame, so pools do not pop on and off.
        /// </summary>
        private float _surfaceFade = 1f;

        // Decal ground pool.
        private DecalProjector _decal;
        private Material _decalMaterial;
        private Texture2D _decalTexture;
        /// <summary>
        /// Which presenter drives the pool. When it changes, both presenters are hidden before the
        /// new one is shown.
        /// </summary>
        private bool _decalMode;
        /// <summary>
        /// Pipeline asset whose decal support was last checked. Comparing against it lets a
        /// pipeline switch trigger a new check.
        /// </summary>
        private static RenderPipelineAsset _checkedPipeline;
        private static bool _pipelineHasDecals;
        /// <summary>
        /// Created on first use and shared by all vehicles. Destroying it destroys the beams and
        /// pools parented to it.
        /// </summary>
        private static Transform _visualsContainer;

        public bool IsBuilt => _built;
        public int ConeCount => _cones.Count;
        /// <summary>
        /// Counts beams whose renderer is enabled this frame, so beams skipped for a dim lamp or
        /// culled by distance are not counted.
        /// </summary>
        public int ActiveConeCount
        {
            get
            {
                int count = 0;
                for (int i = 0; i < _cones.Count; i++)
                    if (_cones[i].renderer != null && _cones[i].renderer.enabled) count++;
                return count;
            }
        }

        public float BrightestLamp => BrightestLamp01();
        public bool UsingDecalPool => _decalMode;
        public bool GroundPoolVisible
        {
            get
            {
                // In decal mode, visibility is the projector object's active flag, because
                // DriveDecal toggles the object and not a renderer.
                if (_decalMode) return _decal != null && _decal.gameObject.activeSelf;
                return _poolRenderer != null && _poolRenderer.enabled;
            }
        }
        public bool RealHeadlightsTrimmed => _realLightsTrimmed;

        protected Transform VehicleTransform
        {
            get
            {
                // Searches inactive parents too and caches the result. With no car above it, the
                // component's own transform stands in.
                if (_car == null) _car = GetComponentInParent<RCCP_CarController>(true);
                return _car != null ? _car.transform : transform;
            }
        }

        /// <summary>
        /// Returns the one cone component for a car, or creates it. The lookup goes through the
        /// Lights cache (or the car object itself when there is no Lights), then the car's direct
        /// children, then the direct children of the lights object. Null car gives null.
        /// </summary>
        public static RCCP_LightCones GetOrCreate(RCCP_CarController car)
        {
            if (car == null) return null;
            var lights = car.Lights;
            var existing = lights != null ? lights.LightCones : car.GetComponent<RCCP_LightCones>();

            // Lights.LightCones only caches components that already exist on Awake, so a component added in
            // the Inspector while the game runs never registers with it.
            if (existing == null)
            {
                foreach (Transform child in car.transform)
                {
                    // The parent check makes sure a child component found here belongs to this car
                    // and not to another car nested under it.
                    if (child.TryGetComponent<RCCP_LightCones>(out var found) && found.GetComponentInParent<RCCP_CarController>(true) == car)
                    {
                        existing = found;
                        break;
                    }
                }
            }

            // A component made earlier at runtime sits under the lights object, so its direct
            // children are searched too.
            if (existing == null && lights != null)
            {
                foreach (Transform child in lights.transform)
                {
                    if (child.TryGetComponent<RCCP_LightCones>(out var found) && found.GetComponentInParent<RCCP_CarController>(true) == car)
                    {
                        existing = found;
                        break;
                    }
                }
            }

            if (existing != null) return existing;

            // New components go under the lights object when there is one, which is where the
            // second search finds them on the next call.
            var go = new GameObject("RCCP_LightCones");
            go.transform.SetParent(lights != null ? lights.transform : car.transform, false);
            return go.AddComponent<RCCP_LightCones>();
        }

        protected virtual void Awake()
        {
            // Created here because DriveCones and DrivePool reuse it every frame.
            _mpb = new MaterialPropertyBlock();
        }

        protected virtual void OnEnable()
        {
            // The first trim happens inside EnsureBuilt. This only covers re-enabling after
            // OnDisable restored the lights.
            if (_built) ApplyRealHeadlightTrim();
        }

        protected virtual void OnDisable()
        {
            // Beams and pools live in the shared container, outside this object, so disabling the
            // component does not hide them by itself.
            HideAll();
            RestoreRealHeadlights();
        }

        protected virtual void OnDestroy()
        {
            // Restore before clearing _cones, because the saved enabled flags of the lights are
            // kept in the cone records.
            RestoreRealHeadlights();
            for (int i = 0; i < _cones.Count; i++)
            {
                if (_cones[i].mesh != null) Destroy(_cones[i].mesh);
                if (_cones[i].tf != null) Destroy(_cones[i].tf.gameObject);
            }

            _cones.Clear();

            if (_runtimeConeMaterial != null) Destroy(_runtimeConeMaterial);
            if (_poolMesh != null) Destroy(_poolMesh);
            if (_poolTf != null) Destroy(_poolTf.gameObject);
            if (_runtimePoolMaterial != null) Destroy(_runtimePoolMaterial);

            // The decal objects and their materials are destroyed only here, so they outlive
            // Rebuild.
            if (_decal != null) Destroy(_decal.gameObject);
            if (_decalMaterial != null) Destroy(_decalMaterial);
            if (_decalTexture != null) Destroy(_decalTexture);
        }

        /// <summary>Rebuilds the cones from the current headlights in children. Call after adding lights at runtime.</summary>
        public virtual void Rebuild()
        {
            // Restoring first matters: once _cones is cleared, there is no record left of which
            // lights were trimmed.
            RestoreRealHeadlights();
            for (int i = 0; i < _cones.Count; i++)
            {
                if (_cones[i].mesh != null) Destroy(_cones[i].mesh);
                if (_cones[i].tf != null) Destroy(_cones[i].tf.gameObject);
            }

            _cones.Clear();

            // The quad pool is rebuilt too, so changes to its width, length, grid or falloff
            // apply. The decal object and its baked texture are kept.
            if (_poolMesh != null) { Destroy(_poolMesh); _poolMesh = null; }
            if (_poolTf != null) { Destroy(_poolTf.gameObject); _poolTf = null; }
            _poolRenderer = null;
            // Forces an immediate ground probe on the next UpdateGroundPose, instead of reusing
            // the old road point.
            _poolPosValid = false;

            _built = false;
        }

        protected virtual void LateUpdate()
        {
            // Runs in LateUpdate so the beams copy the lamp poses after the vehicle has moved this
            // frame.
            if (!EnsureBuilt()) return;

            Camera cam = ResolveCamera();
            if (cam == null) { HideAll(); return; }

            Vector3 camPos = cam.transform.position;
            // One distance per vehicle, measured from the vehicle root and not from each lamp,
            // drives the culling and the fade for all of its beams and its pool.
            float dist = Vector3.Distance(camPos, VehicleTransform.position);

            // Cheapest checks first: range, then lamp state, and only then the shared budget,
            // which only sees vehicles that reach it.
            if (dist > cullDistanceMeters) { HideAll(); return; }
            if (!AnyLampOn()) { HideAll(); return; }

            // Shared across every vehicle, so a multiplayer session stops drawing beams past the cutoff.
            RCCP_LightConeBudget.Report(dist);
            if (dist > RCCP_LightConeBudget.CutoffDistance) { HideAll(); return; }

            // Computed once here and passed to both the beams and the pool, so they fade out
            // together.
            float distanceFade = RCCP_LightConeMath.DistanceFade01(dist, fadeStartMeters, cullDistanceMeters);

            DriveCones(camPos, distanceFade);
            DrivePool(camPos, distanceFade);
        }

        /// <summary>Drives the ground pool for the current frame. Shows quad or decal per groundMode, or hides both.</summary>
        protected virtual void DrivePool(Vector3 camPos, float distanceFade)
        {
            // Turning the pool off hides both presenters. Any existing quad or decal objects stay
            // allocated.
            if (!groundPoolEnabled) { HidePoolPresenters(); return; }

            // The pool takes the brightest lamp, so one working headlight is enough to light the
            // full pool.
            float lamp01 = BrightestLamp01();
            bool decal = ResolveDecalMode();

            // The mode is checked again every frame, so a change of groundMode or render pipeline
            // takes effect on the next LateUpdate.
            if (decal != _decalMode)
            {
                _decalMode = decal;
                HidePoolPresenters();
            }

            if (_decalMode)
            {
                UpdateGroundPose();
                // Decal mode passes the surface fade into the strength but has no early exit on a
                // zero fade. DriveDecal hides the decal only on a dark lamp or a missing pose.
                DriveDecal(lamp01, distanceFade * _surfaceFade);
                return;
            }

            // Quad mode. The pool belongs to the vehicle, so we only hide it when our own lamps are dark.
            EnsurePool();
            // EnsurePool leaves the renderer null when no pool material is found, so the pool
            // stays hidden.
            if (_poolRenderer == null) { HidePoolPresenters(); return; }
            if (lamp01 <= minLampIntensity) { HidePoolPresenters(); return; }

            UpdateGroundPose();
            // The pool is hidden when no road was ever found, or when the surface fade is almost
            // 0, so no fully transparent quad is drawn.
            if (!_poolPosValid || _surfaceFade <= 0.001f)
            {
                HidePoolPresenters();
                return;
            }

            distanceFade *= _surfaceFade;

            _poolTf.SetPositionAndRotation(_poolPos, _poolRot);
            if (!_poolRenderer.enabled) _poolRenderer.enabled = true;

            _poolRenderer.GetPropertyBlock(_mpb);
            _mpb.SetColor(TintColorId, coneTint);
            // Example: poolIntensity 0.2, brightest lamp 0.5 and full fades give an intensity of
            // 0.1.
            _mpb.SetFloat(IntensityId, poolIntensity * lamp01 * distanceFade);
            // Softness 0 turns off the silhouette edge fade, which only makes sense on the round
            // beam shell. The pool fades through its vertex colors instead.
            _mpb.SetFloat(EdgeSoftnessId, 0f);
            _mpb.SetFloat(InvFadeId, softFadeFactor);
            _poolRenderer.SetPropertyBlock(_mpb);
        }

        /// <summary>Live intensity of the brightest cone lamp (normalized to each lamp) for pool intensity.</summary>
        protected float BrightestLamp01()
        {
            float brightest = 0f;
            for (int i = 0; i < _cones.Count; i++)
            {
                // Lamps without a Light report 0, so with no cones the result is 0.
                float l = LampIntensity01(_cones[i]);
                if (l > brightest) brightest = l;
            }

            return brightest;
        }

        /// <summary>Raycasts the road under the pool and sets a position and rotation on the road surface.</summary>
        protected void UpdateGroundPose()
        {
            // A point poolForwardOffset meters ahead of the vehicle root in full 3D. The lines
            // below project it onto the road plane.
            Vector3 aheadXZ = VehicleTransform.position + VehicleTransform.forward * poolForwardOffset;

            // Terrain casts run against large colliders, so they are throttled. The pool still follows the
            // vehicle every frame - only the road height and tilt are sampled from the throttled rays.
            if (Time.unscaledTime >= _nextGroundRayAt || !_poolPosValid)
            {
                // A negative interval is treated as 0, which means a probe every frame.
                _nextGroundRayAt = Time.unscaledTime + Mathf.Max(0f, groundRaycastIntervalSeconds);
                ProbeRoadAhead();
            }
            // Runs every frame even between probes, so the fade keeps moving toward the last
            // target.
            _surfaceFade = Mathf.MoveTowards(_surfaceFade, _surfaceFadeTarget, SurfaceFadePerSecond * Time.unscaledDeltaTime);

            if (!_poolPosValid) return;

            // Signed height of the ahead point above the road plane. Subtracting it along the
            // normal projects the point onto the road, and the hover then lifts it by 5 cm.
            float heightOffset = Vector3.Dot(aheadXZ - _groundPoint, _groundNormal);
            _poolPos = aheadXZ - _groundNormal * heightOffset + _groundNormal * GroundHoverMeters;

            // Forward is projected onto the road plane, so the pool keeps the vehicle heading but lies on the road.
            Vector3 fwd = Vector3.ProjectOnPlane(VehicleTransform.forward, _groundNormal);
            // If the vehicle's forward lies along the road normal, the projection is empty, so the
            // raw forward is used and LookRotation still gets a non-zero direction.
            if (fwd.sqrMagnitude < 1e-6f) fwd = VehicleTransform.forward;

            // The pool's up axis is the road normal and its forward is the vehicle heading on that
            // plane.
            _poolRot = Quaternion.LookRotation(fwd.normalized, _groundNormal);
        }

        /// <summary>Raycasts the road under the vehicle and ahead of it. Sets the road point and normal of the pool
        /// and the fade target that hides the pool over holes, ledges and obstacles.</summary>
        private void ProbeRoadAhead()
        {
            Vector3 carUp = VehicleTransform.up;

            // At-car ray: the road the vehicle is on.
            if (!RoadRaycast(VehicleTransform.position + carUp * 1f, -carUp, 4f, groundMask, out RaycastHit under))
            {
                // With no road under the vehicle (airborne, or off every ground layer), the pool
                // fades out, and the old ground point and normal are kept.
                _surfaceFadeTarget = 0f;
                return;
            }

            Vector3 carPoint = under.point;
            Vector3 carNormal = under.normal;

            Vector3 fwd = Vector3.ProjectOnPlane(VehicleTransform.forward, carNormal);
            if (fwd.sqrMagnitude < 1e-6f)
            {
                // The vehicle's forward lies along the road normal, so there is no heading to
                // probe along.
                _surfaceFadeTarget = 0f;
                return;
            }
            fwd.Normalize();

            float fade = 1f;
            // The distance to the pool's far edge. With defaults, 10 + 17 * 0.5 = 18.5 m.
            float forwardMeters = poolForwardOffset + poolLength * 0.5f;

            // Ray at the pool center: gives the road point and normal the pool lies on.
            if (RoadRaycast(carPoint + fwd * poolForwardOffset + carNormal * GroundRayUpMeters, -carNormal, GroundRayLengthMeters, groundMask, out RaycastHit poolRay))
            {
                float poolAgree = Vector3.Dot(poolRay.normal, carNormal);
                // The agreement at the pool center also caps the fade, so a tilted surface dims
                // the pool before it falls back to the vehicle's plane.
                fade = Mathf.Min(fade, Mathf.InverseLerp(SurfaceAgreeNoneDot, SurfaceAgreeFullDot, poolAgree));
                if (poolAgree >= SurfaceAgreeNoneDot)
                {
                    _groundPoint = poolRay.point;
                    _groundNormal = poolRay.normal;
                }
                else
                {
                    // The surface ahead disagrees with the road the vehicle drives on, so the pool stays on the
                    // vehicle's own road plane.
                    _groundPoint = carPoint;
                    _groundNormal = carNormal;
                }
            }
            else
            {
                // No hit at the pool center, for example over a drop or past a road edge, keeps
                // the pool on the vehicle's own plane without dimming it.
                _groundPoint = carPoint;
                _groundNormal = carNormal;
            }

            // Set only after a hit under the vehicle, so a pose exists from here on, even if the
            // probes ahead missed.
            _poolPosValid = true;

            // Ray under the pool's front edge: a surface there that disagrees with the vehicle's road fades the pool out.
            if (RoadRaycast(carPoint + fwd * forwardMeters + carNormal * GroundRayUpMeters, -carNormal, GroundRayLengthMeters, groundMask, out RaycastHit frontRay))
            {
                // A miss at the front edge leaves the fade unchanged. Only a surface that is there
                // but tilted away dims the pool.
                fade = Mathf.Min(fade, Mathf.InverseLerp(SurfaceAgreeNoneDot, SurfaceAgreeFullDot, Vector3.Dot(frontRay.normal, carNormal)));
            }

            // Forward ray along the road: an obstacle close ahead of the vehicle fades the pool out.
            if (RoadRaycast(carPoint + carNormal * ForwardProbeHeightMeters, fwd, forwardMeters, groundMask, out RaycastHit aheadRay))
            {
                // Defaults: an obstacle at 5 m or closer gives 0, one at 11.75 m gives 0.5, and at
                // 18.5 m or no hit the fade is left as it is.
                fade = Mathf.Min(fade, Mathf.InverseLerp(poolForwardOffset * 0.5f, forwardMeters, aheadRay.distance));
            }

            // This is only a target. UpdateGroundPose eases _surfaceFade toward it at
            // SurfaceFadePerSecond.
            _surfaceFadeTarget = fade;
        }

        /// <summary>Nearest non-trigger hit along the ray that does not belong to a rigidbody.</summary>
        internal static bool RoadRaycast(Vector3 origin, Vector3 direction, float length, int mask, out RaycastHit hit)
        {
            // Triggers are ignored. The static buffer makes this cheap per call but ties it to the
            // main thread.
            int count = Physics.RaycastNonAlloc(origin, direction, RoadHits, length, mask, QueryTriggerInteraction.Ignore);
            // The hit is copied out of the shared buffer, so the next call cannot overwrite the
            // result.
            hit = default(RaycastHit);
            float nearest = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                // Rigidbodies (the vehicle itself, other vehicles, props) are not road.
                if (RoadHits[i].rigidbody != null || RoadHits[i].distance >= nearest) continue;

                // RaycastNonAlloc returns hits in no set order, so the nearest is picked by
                // comparing distances.
                nearest = RoadHits[i].distance;
                hit = RoadHits[i];
            }

            // False when every hit was on a rigidbody or nothing was hit, and the out value is
            // then default.
            return nearest < float.MaxValue;
        }

        /// <summary>Hides the quad pool and the decal pool.</summary>
        protected virtual void HidePoolPresenters()
        {
            // Each presenter is changed only when its state differs, to avoid redundant enable or
            // SetActive calls.
            if (_poolRenderer != null && _poolRenderer.enabled) _poolRenderer.enabled = false;
            if (_decal != null && _decal.gameObject.activeSelf) _decal.gameObject.SetActive(false);
        }

        /// <summary>True when the ground pool renders as a URP decal.</summary>
        private bool ResolveDecalMode()
        {
            // Auto and Decal behave the same here. Both fall back to the quad when there is no
            // template, the pipeline is not URP, the renderer is deferred, or there is no active
            // Decal Renderer Feature.
            if (groundMode == GroundMode.Quad) return false;
            if (ResolveDecalTemplate() == null) return false;

            var urp = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            if (urp == null) return false;

            // The result is cached per pipeline asset.
            if (urp == _checkedPipeline) return _pipelineHasDecals;

            // The cache is stored before the checks. Any early return below leaves false cached
            // for this asset until the pipeline changes.
            _checkedPipeline = urp;
            _pipelineHasDecals = false;

            try
            {
                var renderer = urp.scriptableRenderer;
                if (renderer == null) return false;

                var renderers = urp.renderers;
                var dataList = urp.rendererDataList;
                ScriptableRendererData data = null;

                // The current renderer is matched to its data by index, walking both arrays
                // together and stopping at the shorter one.
                for (int i = 0; i < renderers.Length && i < dataList.Length; i++)
                {
                    if (ReferenceEquals(renderers[i], renderer)) { data = dataList[i]; break; }
                }

                if (data == null) return false;

                // The decal pool is not used on a deferred renderer; the quad is used instead.
                if (data is UniversalRendererData universal && universal.renderingMode.ToString().IndexOf("Deferred", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }

                var features = data.rendererFeatures;
                if (features != null)
                {
                    for (int i = 0; i < features.Count; i++)
                    {
                        // Only an active feature counts. One that was disabled in the renderer
                        // settings keeps the quad.
                        if (features[i] != null && features[i].isActive && features[i] is DecalRendererFeature)
                        {
                            _pipelineHasDecals = true;
                            break;
                        }
                    }
                }
            }
            catch
            {
                // The quad is the safe default.
                _pipelineHasDecals = false;
            }

            return _pipelineHasDecals;
        }

        private void EnsureDecal()
        {
            // Built once. Later calls only reposition, resize and dim the projector.
            if (_decal != null) return;

            if (_decalTexture == null)
            {
                // Tint and falloff are baked into the texture once, so later changes to coneTint
                // or poolFalloffPower do not reach the decal while the component lives.
                _decalTexture = MakeEllipticalTintTexture(coneTint, poolFalloffPower);
            }

            if (_decalMaterial == null)
            {
                var template = ResolveDecalTemplate();
                if (template == null) return;

                // A copy of the template, so each vehicle gets its own texture and intensity
                // without changing the shared asset.
                _decalMaterial = new Material(template);
                _decalMaterial.name = "RCCP_LightPoolDecal (runtime)";
                _decalMaterial.SetTexture(DecalBaseMapId, _decalTexture);
            }

            var go = new GameObject("LightPoolDecal");
            go.transform.SetParent(VisualsContainer, false);
            _decal = go.AddComponent<DecalProjector>();
            _decal.material = _decalMaterial;
            _decal.size = new Vector3(poolWidth, poolLength, DecalDepthMeters);
            // The decal starts at zero strength and inactive, and DriveDecal sets both each frame.
            _decal.fadeFactor = 0f;

            go.SetActive(false);
        }

        private void DriveDecal(float lamp01, float distanceFade)
        {
            EnsureDecal();
            if (_decal == null) return;

            // Unlike the quad, a pose that is still invalid only hides the decal here. A zero
            // surface fade reaches it as zero strength through distanceFade.
            if (lamp01 <= minLampIntensity || !_poolPosValid)
            {
                if (_decal.gameObject.activeSelf) _decal.gameObject.SetActive(false);
                return;
            }

            if (!_decal.gameObject.activeSelf) _decal.gameObject.SetActive(true);

            // The projector sits above the road and looks straight down. The volume must clear the road surface
            // from above and still reach below it.
            _decal.transform.SetPositionAndRotation(
                _poolPos + Vector3.up * DecalHoverMeters,
                Quaternion.LookRotation(Vector3.down, VehicleTransform.forward));
            // Size is written every frame, so pool width and length changes apply to the decal
            // without a Rebuild.
            _decal.size = new Vector3(poolWidth, poolLength, DecalDepthMeters);

            float strength = poolIntensity * lamp01 * distanceFade;
            // Strength is split in two. Up to 1 it goes into the projector fade with the material
            // intensity held at 1. Above 1, the fade stays at 1 and the material carries it:
            // strength 0.2 gives fade 0.2 and intensity 1, strength 3 gives fade 1 and intensity
            // 3.
            _decal.fadeFactor = Mathf.Clamp01(strength);
            if (_decalMaterial != null) _decalMaterial.SetFloat(DecalIntensityId, Mathf.Max(1f, strength));
        }

        /// <summary>
        /// Builds the decal's 2D texture: RGB is the tint at full strength, alpha fades from the center to zero
        /// at the edge circle. The decal size stretches it into an ellipse.
        /// </summary>
        private static Texture2D MakeEllipticalTintTexture(Color tint, float falloffPower)
        {
            int size = DecalTintTextureSize;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;

            Color32[] pixels = new Color32[size * size];
            // Pixel centers are measured from 63.5 and divided by 64, so the circle of alpha 0
            // touches the middle of each side and the corners stay transparent.
            float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - center) / (size * 0.5f);
                    float dy = (y - center) / (size * 0.5f);
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    // Example at x=95, y=63: d is about 0.492, 1-d is 0.508, and 0.508^1.5 is
                    // about 0.362, stored as alpha 92.
                    float a = Mathf.Pow(Mathf.Clamp01(1f - d), Mathf.Max(0.01f, falloffPower));
                    pixels[y * size + x] = new Color32(
                        (byte)(tint.r * 255f),
                        (byte)(tint.g * 255f),
                        (byte)(tint.b * 255f),
                        (byte)(a * 255f));
                }
            }

            texture.SetPixels32(pixels);
            // Apply with makeNoLongerReadable true uploads the pixels and frees the CPU copy. The
            // texture can't be edited afterwards.
            texture.Apply(false, true);
            return texture;
        }

        protected void DriveCones(Vector3 camPos, float distanceFade)
        {
            for (int i = 0; i < _cones.Count; i++)
            {
                var cone = _cones[i];
                // Cones whose lamp, Light or renderer was destroyed are skipped and keep their
                // last state.
                if (cone.renderer == null || cone.unityLight == null || cone.rccpLight == null) continue;

                // The cones live in a shared container, so they copy the lamp pose every frame.
                Transform lampTf = cone.rccpLight.transform;
                cone.tf.SetPositionAndRotation(lampTf.position, lampTf.rotation);

                float intensity01 = LampIntensity01(cone);
                if (intensity01 <= minLampIntensity)
                {
                    if (cone.renderer.enabled) cone.renderer.enabled = false;
                    continue;
                }

                Vector3 toCamera = camPos - cone.tf.position;
                // 1 means the camera sits straight in front of the lamp, looking into it, and -1
                // means it is behind. 0 is used when the camera is at the lamp itself.
                float fwdDot = toCamera.sqrMagnitude > 1e-6f ? Vector3.Dot(cone.tf.forward, toCamera.normalized) : 0f;
                float viewFade = RCCP_LightConeMath.FrontFade01(fwdDot, frontFade);

                // The renderer is enabled before the property write, and only when needed.
                if (!cone.renderer.enabled) cone.renderer.enabled = true;

                cone.renderer.GetPropertyBlock(_mpb);
                _mpb.SetColor(TintColorId, coneTint);
                // Example: coneIntensity 0.1, lamp at 0.8, distance fade 0.5 and view fade 1 give
                // 0.04.
                _mpb.SetFloat(IntensityId, coneIntensity * intensity01 * distanceFade * viewFade);
                _mpb.SetFloat(EdgeSoftnessId, edgeSoftness);
                _mpb.SetFloat(InvFadeId, softFadeFactor);
                cone.renderer.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>Live intensity of a cone lamp relative to its maximum, 0-1.</summary>
        protected static float LampIntensity01(Cone cone)
        {
            if (cone.unityLight == null) return 0f;

            // The live maximum of RCCP_Light is preferred. The build-time snapshot is used only
            // when the RCCP_Light is gone.
            float maxIntensity = cone.rccpLight != null
                ? cone.rccpLight.MaxLightIntensity
                : cone.referenceIntensity;

            // Example: a Light at 1.5 with a maximum of 3 gives 0.5. A maximum of 0 is treated as
            // 0.001, so any positive intensity clamps to 1.
            return Mathf.Clamp01(cone.unityLight.intensity / Mathf.Max(0.001f, maxIntensity));
        }

        protected bool AnyLampOn()
        {
            for (int i = 0; i < _cones.Count; i++)
            {
                // The same threshold as DriveCones, so a vehicle counts as lit exactly when at
                // least one beam would draw.
                if (LampIntensity01(_cones[i]) > minLampIntensity) return true;
            }

            return false;
        }

        protected void SetConesVisible(bool visible)
        {
            for (int i = 0; i < _cones.Count; i++)
            {
                // Only renderers whose state differs are touched.
                if (_cones[i].renderer != null && _cones[i].renderer.enabled != visible)
                    _cones[i].renderer.enabled = visible;
            }
        }

        protected virtual void HideAll()
        {
            SetConesVisible(false);
            HidePoolPresenters();
        }

        private Camera ResolveCamera()
        {
            // The override is returned without touching the shared cache or refreshing the
            // soft-fade keyword.
            if (cameraOverride != null) return cameraOverride;

            // At most one search per second across all instances. A cached camera that was
            // destroyed compares as null and triggers a search at once.
            if (_sharedCamera != null && Time.unscaledTime < _nextCameraRefreshAt)
                return _sharedCamera;

            _nextCameraRefreshAt = Time.unscaledTime + CameraRefreshSeconds;

            if (_sceneManager == null) _sceneManager = FindAnyObjectByType<RCCP_SceneManager>();

            Camera cam = null;
            if (_sceneManager != null && _sceneManager.activeMainCamera != null) cam = _sceneManager.activeMainCamera;
            if (cam == null) cam = Camera.main;

            _sharedCamera = cam;
            // The global depth keyword is re-evaluated on each camera search, so a switch to a
            // camera without depth is noticed within about a second.
            ApplySoftFadeKeyword();
            return _sharedCamera;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _sharedCamera = null;
            _sceneManager = null;
            _nextCameraRefreshAt = 0f;
            _visualsContainer = null;
            _checkedPipeline = null;
            _pipelineHasDecals = false;
        }

        /// <summary>Whether the soft-fade sample of _CameraDepthTexture is valid for the active camera and pipeline.</summary>
        protected static bool DepthTextureAvailable()
        {
            // URP: the pipeline asset decides whether cameras get a depth texture.
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
                return urp.supportsCameraDepthTexture;

            // Built-in pipeline: the camera must render a depth texture.
            Camera cam = _sharedCamera != null ? _sharedCamera : Camera.main;
            // Checks only the shared camera or Camera.main, not cameraOverride.
            return cam != null && (cam.depthTextureMode & DepthTextureMode.Depth) != 0;
        }

        protected virtual bool EnsureBuilt()
        {
            // The cone objects live in a shared container outside the vehicle and can be destroyed on their own;
            // rebuild when that happens.
            if (_built && _cones.Count > 0 && _cones[0].tf == null) Rebuild();

            if (_built) return true;

            // Unlike VehicleTransform, this search skips inactive parents. Either way the result
            // is cached in _car.
            if (_car == null) _car = GetComponentInParent<RCCP_CarController>();

            var searchRoot = _car != null ? _car.transform : transform;
            var lights = searchRoot.GetComponentsInChildren<RCCP_Light>(true);
            // No lights at all leaves _built false, so this runs again next frame. Lights that are
            // all non-headlights give a built state with zero cones, which stays hidden until
            // Rebuild.
            if (lights == null || lights.Length == 0) return false;

            Material mat = ResolveConeMaterial();
            if (mat == null) return false;

            // One set of geometry arrays is built and shared as the source for every headlight's
            // mesh, so all beams have the same shape.
            RCCP_LightConeMath.BuildCone(coneLength, coneStartRadius, coneEndRadius, radialSegments, lengthSegments, falloffPower,
                out var cV, out var cN, out var cC, out var cT);

            for (int l = 0; l < lights.Length; l++)
            {
                var rccpLight = lights[l];
                if (rccpLight == null) continue;
                if (rccpLight.lightType != RCCP_Light.LightType.Headlight_LowBeam &&
                    rccpLight.lightType != RCCP_Light.LightType.Headlight_HighBeam) continue;

                Light uLight = rccpLight.GetComponent<Light>();
                if (uLight == null) continue;

                Mesh mesh = new Mesh();
                mesh.name = "RCCP_LightCone";
                mesh.vertices = cV;
                mesh.normals = cN;
                mesh.colors = cC;
                mesh.triangles = cT;
                mesh.RecalculateBounds();

                GameObject go = new GameObject("LightCone");
                go.transform.SetParent(VisualsContainer, false);
                // The first pose is copied here. DriveCones copies it again every frame while the
                // lamp is on.
                go.transform.SetPositionAndRotation(rccpLight.transform.position, rccpLight.transform.rotation);
                go.transform.localScale = Vector3.one;

                MeshFilter mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = mesh;
                MeshRenderer mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
                mr.allowOcclusionWhenDynamic = false;
                // Starts hidden. DriveCones turns it on only once the lamp is bright enough.
                mr.enabled = false;

                var cone = new Cone();
                cone.rccpLight = rccpLight;
                cone.unityLight = uLight;
                cone.tf = go.transform;
                cone.renderer = mr;
                cone.mesh = mesh;
                cone.referenceIntensity = Mathf.Max(0.001f, rccpLight.intensity);
                // Recorded before ApplyRealHeadlightTrim runs, so a restore only re-enables lights
                // that were on when the beams were built.
                cone.realLightWasEnabled = uLight.enabled;
                _cones.Add(cone);
            }

            _built = true;
            ApplyRealHeadlightTrim();
            ApplySoftFadeKeyword();
            return true;
        }

        /// <summary>Enables or disables trimming the real headlight <see cref="Light"/> components. See <see cref="disableRealHeadlights"/>.</summary>
        public void SetRealHeadlightsDisabled(bool disable)
        {
            disableRealHeadlights = disable;
            // Takes effect at once. Before the beams are built, trimming finds no lights and waits
            // for EnsureBuilt.
            if (disable) ApplyRealHeadlightTrim();
            else RestoreRealHeadlights();
        }

        /// <summary>Disables the real headlight <see cref="Light"/> components. Lens emission still drives the cone.</summary>
        protected void ApplyRealHeadlightTrim()
        {
            // A second call does nothing until a restore clears the flag, so lights turned back on
            // by other code in between stay on.
            if (!disableRealHeadlights || _realLightsTrimmed) return;

            for (int i = 0; i < _cones.Count; i++)
            {
                Light uLight = _cones[i].unityLight;
                // Only the Light component is switched off. The RCCP_Light keeps writing its
                // intensity, which is what LampIntensity01 reads.
                if (uLight != null && uLight.enabled) uLight.enabled = false;
            }

            _realLightsTrimmed = true;
        }

        protected void RestoreRealHeadlights()
        {
            if (!_realLightsTrimmed) return;

            for (int i = 0; i < _cones.Count; i++)
            {
                Light uLight = _cones[i].unityLight;
                // Lights that were already off at build time stay off.
                if (uLight != null && _cones[i].realLightWasEnabled) uLight.enabled = true;
            }

            _realLightsTrimmed = false;
        }

        private static Transform VisualsContainer
        {
            get
            {
                if (_visualsContainer == null)
                {
                    // One scene-level container for the cones and pools of all vehicles.
                    GameObject go = new GameObject("RCCP_LightConeVisuals");
                    _visualsContainer = go.transform;
                }

                return _visualsContainer;
            }
        }

        /// <summary>Builds the quad ground pool on first use.</summary>
        protected virtual void EnsurePool()
        {
            // Runs every frame in quad mode but builds only once. Without a material it returns
            // early and tries again next frame.
            if (!groundPoolEnabled || _poolTf != null) return;

            Material mat = ResolvePoolMaterial();
            if (mat == null) return;

            // Mesh size, grid and falloff are baked here, so later changes to them need Rebuild,
            // which discards this quad.
            RCCP_LightConeMath.BuildPool(poolWidth, poolLength, poolGridSegments, poolFalloffPower,
                out var pV, out var pN, out var pC, out var pT);

            _poolMesh = new Mesh();
            _poolMesh.name = "RCCP_LightPool";
            _poolMesh.vertices = pV;
            _poolMesh.normals = pN;
            _poolMesh.colors = pC;
            _poolMesh.triangles = pT;
            _poolMesh.RecalculateBounds();

            GameObject go = new GameObject("LightPool");
            go.transform.SetParent(VisualsContainer, false);
            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = _poolMesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            mr.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            mr.allowOcclusionWhenDynamic = false;
            mr.enabled = false;

            _poolTf = go.transform;
            _poolRenderer = mr;
        }

        protected static RCCP_Settings SettingsOrNull
        {
            // Any exception from the settings lookup is treated as no settings, so the material
            // lookups fall through to their next option.
            get { try { return RCCP_Settings.Instance; } catch { return null; } }
        }

        protected Material ResolvePoolMaterial()
        {
            if (poolMaterial != null) return poolMaterial;

            var settings = SettingsOrNull;
            if (settings != null && settings.lightPoolMaterial != null) return settings.lightPoolMaterial;

            // The runtime fallback is made once and reused, and OnDestroy destroys it.
            if (_runtimePoolMaterial != null) return _runtimePoolMaterial;

            Shader shader = Shader.Find(ShaderName);
            if (shader == null) return null;

            _runtimePoolMaterial = new Material(shader);
            _runtimePoolMaterial.name = "RCCP_LightPool (runtime)";
            // Set on the material as well as in DrivePool, so the pool has no edge fade even
            // before its first property-block write.
            _runtimePoolMaterial.SetFloat(EdgeSoftnessId, 0f);

            return _runtimePoolMaterial;
        }

        /// <summary>Resolves the cone material: this component's slot, then the settings slot, then a runtime instance of the shader.</summary>
        protected Material ResolveConeMaterial()
        {
            if (coneMaterial != null) return coneMaterial;

            var settings = SettingsOrNull;
            if (settings != null && settings.lightConeMaterial != null) return settings.lightConeMaterial;

            // The runtime fallback is cached, so the warning below shows only while the shader
            // can't be found.
            if (_runtimeConeMaterial != null) return _runtimeConeMaterial;

            Shader shader = Shader.Find(ShaderName);
            if (shader == null)
            {
                Debug.LogWarning("[RCCP_LightCones] Shader '" + ShaderName + "' not found - beams disabled. In a build, Shader.Find only resolves shaders that a referenced material or the Always Included Shaders list keeps alive: assign the Cone Material slot on this component, or the Light Cone Material slot on RCCP_Settings.", this);
                return null;
            }

            _runtimeConeMaterial = new Material(shader);
            _runtimeConeMaterial.name = "RCCP_LightCone (runtime)";
            return _runtimeConeMaterial;
        }

        /// <summary>Resolves the decal template: this component's slot, then the settings slot.</summary>
        protected Material ResolveDecalTemplate()
        {
            if (decalMaterialTemplate != null) return decalMaterialTemplate;

            var settings = SettingsOrNull;
            // There is no runtime fallback for the decal. A null result keeps ResolveDecalMode on
            // the quad.
            return settings != null ? settings.lightPoolDecalMaterial : null;
        }

        /// <summary>Turns the soft-fade keyword on only when a camera depth texture is available.</summary>
        protected static void ApplySoftFadeKeyword()
        {
            // Without a depth texture the keyword is off, so the shader never samples a depth
            // texture that does not exist.
            if (DepthTextureAvailable()) Shader.EnableKeyword(SoftFadeKeyword);
            else Shader.DisableKeyword(SoftFadeKeyword);
        }
    }
}
