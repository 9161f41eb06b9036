//----------------------------------------------
// A cheap blob shadow: a soft dark quad under the car that follows the body footprint,
// fades with ride height, bends with a bumpy road, and has a dark spot under every
// grounded wheel.
//
// The shadow colors live in the mesh vertex colors (white panel, alpha fading to the
// outside), so widthScale or cornerRadius never touch a tuned strength. The body shadow
// slides along the ground normal and bends with up to five ground-normal rays, so it stays
// on the road under roll and bumps. Wheel spots follow each wheel's own contact
// point and normal every frame.
//
// Assign the Material slot below, or store a Fake Shadow Material in RCCP_Settings:
// referencing the material keeps the shader in the build.
//----------------------------------------------

using System.Collections.Generic;
using UnityEngine;

namespace QualeVo
{

    /// <summary>
    /// Puts a fake shadow under a car: a soft dark body shadow plus a spot under every grounded wheel.
    /// </summary>
    [AddComponentMenu("BoneCracker Games/Realistic Car Controller Pro 2/Other Addons/RCCP Fake Shadow")]
    public class RCCP_FakeShadow : MonoBehaviour
    {

        /// <summary>
        /// Sets how dark the shadow under the body is. 0 = no shadow, 1 = black at the center. If the scene also has realtime shadows, use a lower value, because the two shadows stack.
        /// </summary>
        [Header("Body shadow"), Tooltip("Sets how dark the shadow under the body is. 0 = no shadow, 1 = black at the center. If the scene also has realtime shadows, use a lower value, because the two shadows stack."), Range(0f, 1f)] public float strength = .7f;
        /// <summary>
        /// Multiplies the shadow width. The code measures the width from the vehicle renderers. After a change at runtime, call Rebuild().
        /// </summary>
        [Tooltip("Multiplies the shadow width. The code measures the width from the vehicle renderers. After a change at runtime, call Rebuild()."), Min(0f)] public float widthScale = 1f;
        /// <summary>
        /// Multiplies the shadow length. The code measures the length from the vehicle renderers. After a change at runtime, call Rebuild().
        /// </summary>
        [Tooltip("Multiplies the shadow length. The code measures the length from the vehicle renderers. After a change at runtime, call Rebuild()."), Min(0f)] public float lengthScale = 1f;
        /// <summary>
        /// Sets the width of the soft edge of the shadow, in meters. Half of the edge lies outside the body outline, so the shadow shows around a body that covers the road under it. A higher value gives a softer, wider shadow. After a change at runtime, call Rebuild().
        /// </summary>
        [Tooltip("Sets the width of the soft edge of the shadow, in meters. Half of the edge lies outside the body outline, so the shadow shows around a body that covers the road under it. A higher value gives a softer, wider shadow. After a change at runtime, call Rebuild()."), Min(.01f)] public float softness = .6f;
        /// <summary>
        /// Sets the corner radius of the solid part of the shadow, in meters. After a change at runtime, call Rebuild().
        /// </summary>
        [Tooltip("Sets the corner radius of the solid part of the shadow, in meters. After a change at runtime, call Rebuild()."), Min(0f)] public float cornerRadius = .3f;
        /// <summary>
        /// Sets the grid resolution of the shadow mesh. The fade is stored in vertex colors, so a higher value gives a smoother edge. After a change at runtime, call Rebuild().
        /// </summary>
        [Tooltip("Sets the grid resolution of the shadow mesh. The fade is stored in vertex colors, so a higher value gives a smoother edge. After a change at runtime, call Rebuild()."), Range(2, 64)] public int gridSegments = 24;
        /// <summary>
        /// The material for the shadow. If this slot is empty, the code uses Fake Shadow Material from RCCP_Settings. If the settings slot is also empty, the code creates a material from the Fake Shadow shader, which can fail in a build.
        /// </summary>
        [Header("Material"), Tooltip("The material for the shadow. If this slot is empty, the code uses Fake Shadow Material from RCCP_Settings. If the settings slot is also empty, the code creates a material from the Fake Shadow shader, which can fail in a build.")]
        public Material shadowMaterial;

        [Header("Ground")]
        /// <summary>
        /// Sets the height of the vehicle bottom above the road, in meters, at which the shadow starts to fade out.
        /// </summary>
        [Tooltip("Sets the height of the vehicle bottom above the road, in meters, at which the shadow starts to fade out."), Min(0f)] public float fadeStartHeight = .3f;
        /// <summary>
        /// Sets the height of the vehicle bottom above the road, in meters, at which the shadow is gone. Set a value higher than Fade Start Height.
        /// </summary>
        [Tooltip("Sets the height of the vehicle bottom above the road, in meters, at which the shadow is gone. Set a value higher than Fade Start Height."), Min(.01f)] public float fadeEndHeight = 3f;
        /// <summary>
        /// Selects the layers that count as road when the code casts rays down to find the ground.
        /// </summary>
        [Tooltip("Selects the layers that count as road when the code casts rays down to find the ground.")]
        public LayerMask groundMask = ~0;
        /// <summary>
        /// Sets the time in seconds between the ground raycasts. Each update casts one ray under the body and five rays along the vehicle, so the body shadow bends at the start and the top of a ramp. The shadow still follows the vehicle every frame. At 0, the code casts the rays every frame.
        /// </summary>
        [Tooltip("Sets the time in seconds between the ground raycasts. Each update casts one ray under the body and five rays along the vehicle, so the body shadow bends at the start and the top of a ramp. The shadow still follows the vehicle every frame. At 0, the code casts the rays every frame."), Range(0f, .5f)] public float groundRaycastIntervalSeconds = .1f;

        [Header("Wheel contact spots")]
        /// <summary>
        /// If on, the code draws a small dark spot where each wheel touches the road.
        /// </summary>
        [Tooltip("If on, the code draws a small dark spot where each wheel touches the road.")]
        public bool wheelSpots = true;
        /// <summary>
        /// Sets how dark the wheel contact spots are. The spots stack on top of the body shadow.
        /// </summary>
        [Tooltip("Sets how dark the wheel contact spots are. The spots stack on top of the body shadow."), Range(0f, 1f)] public float wheelSpotStrength = .6f;
        /// <summary>
        /// Multiplies the size of the wheel contact spots. At 1, a spot is about 2.5 times as wide as the tire and as long as the wheel diameter, so it shows around the tire.
        /// </summary>
        [Tooltip("Multiplies the size of the wheel contact spots. At 1, a spot is about 2.5 times as wide as the tire and as long as the wheel diameter, so it shows around the tire."), Min(0f)] public float wheelSpotSize = 1f;

        [Header("Culling")]
        /// <summary>
        /// Sets the camera distance in meters at which the shadow starts to fade out. The fade ends at Cull Distance Meters.
        /// </summary>
        [Tooltip("Sets the camera distance in meters at which the shadow starts to fade out. The fade ends at Cull Distance Meters."), Min(0f)] public float fadeStartMeters = 60f;
        /// <summary>
        /// Sets the camera distance in meters beyond which the code does not draw the shadow. Set a value higher than Fade Start Meters.
        /// </summary>
        [Tooltip("Sets the camera distance in meters beyond which the code does not draw the shadow. Set a value higher than Fade Start Meters."), Min(1f)] public float cullDistanceMeters = 100f;

        /// <summary>
        /// The material shader name.
        /// </summary>
        public const string ShaderName = "BoneCracker Games/RCCP/Fake Shadow";
        static readonly int IntensityId = Shader.PropertyToID("_Intensity");

        // The camera lookup is shared by all shadows and refreshed at this interval.
        const float CameraRefreshSeconds = 1f;
        // The hover nudges put the shadow 5 mm above the surface, so depth precision never fights the road geometry.
        const float BodyHoverMeters = .005f, SpotHoverMeters = .005f;
        // The body ray starts this far above the lowest basis point, so a point a few centimeters under the road is still hit.
        const float RayStartAboveBottomMeters = 1f;
        // The body shadow bends along the vehicle with up to five ground-normal rays, and a chord looser
        // than ProfileMaxSlope or steeper than ProfileMinNormalDot (a wall, a wedge) drops out of the fit.
        const int ProfileSamples = 5;
        const float ProfileMaxSlope = .6f, ProfileMinNormalDot = .85f;
        const float ProfileMaxLeadMeters = 6f, ProfileFlatMeters = .002f;
        // Ground and wheel fades move at this rate per second toward their target.
        const float GroundFadePerSecond = 5f, SpotFadePerSecond = 8f;
        // A contact spot is about 2.5 tire widths wide and one wheel diameter long.
        const float SpotWidthPerTireWidth = 2.5f, SpotLengthPerRadius = 2f;

        /// <summary>
        /// True while the body shadow is visible: enabled for drawing, not just configured.
        /// </summary>
        public bool BodyShadowVisible => _bodyRenderer != null && _bodyRenderer.enabled;
        /// <summary>
        /// The last measured height of the vehicle bottom above the road, in meters. A newly added component holds 0 until the first ground probe, so read this property in a frame that comes after that.
        /// </summary>
        public float HeightAboveGround { get; private set; }
        /// <summary>
        /// The last strength of the body shadow, from 0 (no shadow) to 1 (the Strength setting). A newly added component holds 0 until the first ground probe.
        /// </summary>
        public float CurrentStrength { get; private set; }
        /// <summary>
        /// Counts the wheel spots that the code draws in the last frame. Zero out of the air, during lost rays, and for a short fade after a lost ray.
        /// </summary>
        public int VisibleSpotCount { get; private set; }

        RCCP_CarController _car;
        readonly List<Spot> _spots = new List<Spot>();

        MaterialPropertyBlock _mpb;
        Material _runtimeMaterial;   // only when no material is assigned anywhere and the shader is alive in the build
        bool _built;

        Transform _bodyTf;
        MeshRenderer _bodyRenderer;
        Mesh _bodyMesh;
        static Mesh _spotMesh;

        // Basis-local measurements, taken once per build from the vehicle renderers.
        Vector3 _localBottomCentre;   // center of the geometric footprint on the body bottom plane
        Vector3 _localBoxCentre;      // center of the oriented box: geometric footprint in x/z, body height range in y
        Vector3 _localBoxExtents;

        // Ground probe state.
        float _nextGroundRayAt;
        bool _groundValid;
        Vector3 _groundPoint;
        Vector3 _groundNormal = Vector3.up;
        float _groundFadeTarget;   // 1 = road under the footprint, 0 = none; _groundFade eases toward it
        float _groundFade;

        // Profile points on the ground, fitted by BendBody.
        int _profileCount;
        readonly Vector3[] _profilePoint = new Vector3[ProfileSamples];
        readonly Vector3[] _profileNormal = new Vector3[ProfileSamples];
        readonly float[] _sampleZ = new float[ProfileSamples];
        readonly float[] _sampleHeight = new float[ProfileSamples];
        readonly float[] _sampleSlope = new float[ProfileSamples];

        // Bending the body: the mesh is only swapped when a bend appears or goes on a flat road.
        Vector3[] _bodyVertices;
        int _bodyGridSide;
        float _bodyHalfLength;
        bool _bodyBent;

        Transform VehicleTransform
        {
            get
            {
                if (_car == null)
                    _car = GetComponentInParent<RCCP_CarController>(true);

                return _car != null ? _car.transform : transform;
            }
        }

        void Awake()
        {
            _mpb = new MaterialPropertyBlock();
        }

        void OnDisable()
        {
            HideAll();
        }

        void OnDestroy()
        {
            DestroyVisuals();

            if (_runtimeMaterial != null)
                Destroy(_runtimeMaterial);
        }

        /// <summary>
        /// Rebuilds the shadow visuals on the next LateUpdate. Call this after changing any setting at runtime.
        /// </summary>
        public void Rebuild()
        {
            DestroyVisuals();
            _built = false;
        }

        void LateUpdate()
        {
            if (!EnsureBuilt())
                return;

            Camera cam = ResolveCamera();

            if (cam == null)
            {
                HideAll();
                return;
            }

            Transform vehicleTf = VehicleTransform;
            float cameraDistance = Vector3.Distance(cam.transform.position, vehicleTf.position);

            if (cameraDistance > cullDistanceMeters)
            {
                HideAll();
                return;
            }

            float distanceFade = RCCP_LightConeMath.DistanceFade01(cameraDistance, fadeStartMeters, cullDistanceMeters);

            DriveBody(vehicleTf, distanceFade);
            DriveSpots(vehicleTf, distanceFade);
        }

        void DriveBody(Transform vehicle, float distanceFade)
        {
            // The ground hit holds between ground raycasts; the body pose still follows the vehicle every frame.
            if (Time.unscaledTime >= _nextGroundRayAt || !_groundValid)
            {
                // A negative interval is treated as 0, so the rays then run every frame.
                _nextGroundRayAt = Time.unscaledTime + Mathf.Max(0f, groundRaycastIntervalSeconds);
                ProbeGround(vehicle);
            }

            // Uses unscaled time, so the fade keeps moving while the game is paused or slowed.
            _groundFade = Mathf.MoveTowards(_groundFade, _groundFadeTarget, GroundFadePerSecond * Time.unscaledDeltaTime);

            if (!_groundValid)
            {
                HideBody();
                return;
            }

            Vector3 worldBottom = vehicle.position + vehicle.rotation * _localBottomCentre;
            // Signed distance of the body bottom from the ground plane; it is negative when the
            // bottom point lies under the road surface.
            float heightAboveGround = Vector3.Dot(worldBottom - _groundPoint, _groundNormal);
            Vector3 n = _groundNormal;
            Vector3 worldBoxCenter = vehicle.position + vehicle.rotation * _localBoxCentre;

            // The height of the lowest point of the oriented box above the road: this is the number the
            // fade looks at, because the body bottom of a tilted vehicle is not its lowest point.
            float boxBottom = Vector3.Dot(worldBoxCenter - _groundPoint, n)
                - Mathf.Abs(Vector3.Dot(vehicle.right, n)) * _localBoxExtents.x
                - Mathf.Abs(Vector3.Dot(vehicle.up, n)) * _localBoxExtents.y
                - Mathf.Abs(Vector3.Dot(vehicle.forward, n)) * _localBoxExtents.z;

            HeightAboveGround = boxBottom;

            // Four factors multiply: setting, camera distance, ground presence and ride height.
            // Any one at 0 hides the body, and the height fade uses the box bottom clamped at 0,
            // so a box that sinks into the road counts as touching it.
            float opacity = strength * distanceFade * _groundFade
                * RCCP_LightConeMath.DistanceFade01(Mathf.Max(0f, boxBottom), fadeStartHeight, fadeEndHeight);

            CurrentStrength = opacity;

            // Below this opacity the renderer is switched off instead of drawing an invisible
            // quad.
            if (opacity <= .001f)
            {
                HideBody();
                return;
            }

            // Forward is flattened into the ground plane; if the vehicle points along the normal
            // (nose down on a wall), vehicle-up serves as the fallback so LookRotation never gets
            // a zero vector.
            Vector3 fwd = Vector3.ProjectOnPlane(vehicle.forward, _groundNormal);

            if (fwd.sqrMagnitude < 1e-6f)
                fwd = Vector3.ProjectOnPlane(vehicle.up, _groundNormal);

            // Drops the body bottom straight onto the ground plane along the normal, so the shadow
            // sits under the footprint center even when the vehicle rolls or pitches.
            Vector3 basis = worldBottom - _groundNormal * heightAboveGround;
            fwd.Normalize();
            _bodyTf.SetPositionAndRotation(basis + _groundNormal * BodyHoverMeters, Quaternion.LookRotation(fwd, _groundNormal));
            BendBody(basis, fwd, _groundNormal);

            if (!_bodyRenderer.enabled)
                _bodyRenderer.enabled = true;

            _bodyRenderer.GetPropertyBlock(_mpb);
            _mpb.SetFloat(IntensityId, opacity);
            _bodyRenderer.SetPropertyBlock(_mpb);
        }

        void ProbeGround(Transform vehicle)
        {
            Vector3 worldBottom = vehicle.position + vehicle.rotation * _localBottomCentre;
            // The ray starts one meter above the bottom point and must still reach fadeEndHeight
            // below it, plus one meter of margin under the road: with the default 3 m fade end the
            // ray is 5 m long.
            float rayDistance = RayStartAboveBottomMeters + fadeEndHeight + 1f;
            RaycastHit hit;

            // Vehicle-up follows the ground under roll, with world up as the fallback direction.
            bool hitGround = RCCP_LightCones.RoadRaycast(worldBottom + vehicle.up * RayStartAboveBottomMeters, -vehicle.up, rayDistance, (int)groundMask, out hit)
                || RCCP_LightCones.RoadRaycast(worldBottom + Vector3.up * RayStartAboveBottomMeters, Vector3.down, rayDistance, (int)groundMask, out hit);

            // A miss only lowers the fade target and keeps the last ground hit, so the shadow
            // fades out at its last place instead of vanishing.
            _groundFadeTarget = hitGround ? 1f : 0f;

            if (!hitGround)
                return;

            _groundPoint = hit.point;
            _groundNormal = hit.normal;

            // Only the very first hit after a build snaps the fade to full; later regained hits
            // fade up at GroundFadePerSecond.
            if (!_groundValid)
                _groundFade = 1f;   // the first probe snaps in: no fade-up at scene start

            _groundValid = true;
            ProbeProfile(vehicle);
        }

        // Lays up to five ground-normal rays along the body. Hits with a steep local slope or far from the
        // ground plane are dropped, which removes walls and other surfaces that are not the road under the body.
        void ProbeProfile(Transform vehicle)
        {
            _profileCount = 0;
            Vector3 n = _groundNormal;
            Vector3 fwd = Vector3.ProjectOnPlane(vehicle.forward, n);

            if (fwd.sqrMagnitude < 1e-6f)
                fwd = Vector3.ProjectOnPlane(vehicle.up, n);

            if (fwd.sqrMagnitude < 1e-6f)
                return;

            fwd.Normalize();

            Vector3 worldBottom = vehicle.position + vehicle.rotation * _localBottomCentre;
            Vector3 basis = worldBottom - n * Vector3.Dot(worldBottom - _groundPoint, n);

            // The sample range leads along the movement direction, so the bending shadow appears before the bump;
            // a stationary vehicle keeps the samples centered under the footprint.
            float lead = 0f;

            if (_car != null && _car.Rigid != null)
                lead = Vector3.Dot(_car.Rigid.linearVelocity, fwd) * Mathf.Max(0f, groundRaycastIntervalSeconds) * Time.timeScale * 1.5f;

            // Caps the lead at 6 m either way, so high speed or a long interval cannot push the
            // samples far from the body.
            lead = Mathf.Clamp(lead, -ProfileMaxLeadMeters, ProfileMaxLeadMeters);

            // Only the side in the direction of motion is stretched; the other end stays at the
            // body half length.
            float start = -_bodyHalfLength + Mathf.Min(0f, lead);
            float end = _bodyHalfLength + Mathf.Max(0f, lead);

            for (int i = 0; i < ProfileSamples; i++)
            {
                // Five evenly spaced samples from start to end; with no lead and a 4 m body they
                // fall at −2, −1, 0, 1 and 2 m.
                float along = Mathf.Lerp(start, end, (float)i / (ProfileSamples - 1));
                RaycastHit hit;

                // Each ray starts 1 m above the ground plane and reaches 1 m below it, so a hit
                // lies within ±1 m of the plane.
                if (!RCCP_LightCones.RoadRaycast(basis + fwd * along + n * RayStartAboveBottomMeters, -n, RayStartAboveBottomMeters * 2f, (int)groundMask, out hit))
                    continue;

                float height = Vector3.Dot(hit.point - basis, n);

                // A hit is kept only if its surface is within about 32° of the ground normal and
                // its height stays under a 0.6 slope from the center plus 5 cm: at 2 m along, at
                // most 1.25 m up or down.
                if (Vector3.Dot(hit.normal, n) < ProfileMinNormalDot || Mathf.Abs(height) > ProfileMaxSlope * Mathf.Abs(along) + .05f)
                    continue;

                // _profileCount never exceeds ProfileSamples, because at most one point is stored
                // per loop pass.
                _profilePoint[_profileCount] = hit.point;
                _profileNormal[_profileCount] = hit.normal;
                _profileCount++;
            }
        }

        // Sorts the usable profile samples along the body axis (model +z forward), each with its height above
        // the basis and its slope from the ground normal, then lifts every grid row of the body mesh to the
        // profile height at that row.
        void BendBody(Vector3 basisPoint, Vector3 forward, Vector3 n)
        {
            int count = 0;
            bool flat = true;

            for (int i = 0; i < _profileCount; i++)
            {
                float surface = Vector3.Dot(_profileNormal[i], n);

                if (surface < ProfileMinNormalDot)
                    continue;   // a steep or inward hit ruins the horizontal-distance math

                Vector3 r = _profilePoint[i] - basisPoint;
                float along = Vector3.Dot(r, forward);
                float height = Vector3.Dot(r, n);
                // Ground slope along the car axis as rise per meter: a normal tilted back against
                // forward gives a positive slope. Dividing by the normal's dot with n turns the
                // tilt into a tangent.
                float slope = -Vector3.Dot(_profileNormal[i], forward) / surface;   // slope against the car axis

                // The shadow counts as bent once any sample is more than 2 mm off the plane,
                // counting both its height and its slope over the half length.
                if (Mathf.Abs(height) + Mathf.Abs(slope) * _bodyHalfLength > ProfileFlatMeters)
                    flat = false;

                // Insertion sort by model z: ProfileSamples is 5.
                int j = count++;

                // Samples are ordered by their distance along the car, which the profile
                // interpolation reads in ascending order.
                while (j > 0 && _sampleZ[j - 1] > along)
                {
                    _sampleZ[j] = _sampleZ[j - 1];
                    _sampleHeight[j] = _sampleHeight[j - 1];
                    _sampleSlope[j] = _sampleSlope[j - 1];
                    j--;
                }

                _sampleZ[j] = along;
                _sampleHeight[j] = height;
                _sampleSlope[j] = slope;
            }

            // A flat road restores the planar mesh once; later flat frames only check the stored flag.
            if (flat)
            {
                if (_bodyBent)
                {
                    for (int i = 0; i < _bodyVertices.Length; i++)
                        _bodyVertices[i].y = 0f;

                    _bodyMesh.vertices = _bodyVertices;
                    _bodyMesh.RecalculateBounds();
                    _bodyBent = false;
                }

                return;
            }

            // The body grid is stored row by row with _bodyGridSide vertices per row, so every
            // vertex of one row shares the same z and gets the same height.
            for (int row = 0; row < _bodyGridSide; row++)
            {
                int b = row * _bodyGridSide;
                // Vertex z is read in the body shadow's local space, which must match the
                // along-axis distances of the samples; both are measured from the same basis point
                // along the same forward.
                float y = RCCP_FakeShadowMath.ProfileHeight(_bodyVertices[b].z, _sampleZ, _sampleHeight, _sampleSlope, count);   // identical along each body row

                for (int i = 0; i < _bodyGridSide; i++)
                    _bodyVertices[b + i].y = y;
            }

            _bodyMesh.vertices = _bodyVertices;
            _bodyMesh.RecalculateBounds();
            _bodyBent = true;
        }

        void DriveSpots(Transform vehicle, float distanceFade)
        {
            int drawn = 0;

            for (int i = 0; i < _spots.Count; i++)
            {
                Spot spot = _spots[i];
                RCCP_WheelCollider wc = spot.wheel;
                // Only a live, grounded wheel refreshes the contact; otherwise the spot keeps its
                // last point and normal while it fades.
                bool active = wheelSpots && wc != null && wc.isActiveAndEnabled && wc.IsLive && wc.IsGrounded;

                if (active)
                {
                    spot.point = wc.ContactPoint;
                    spot.normal = wc.ContactNormal;
                    // A contact normal close to zero marks the contact as unusable, and the spot
                    // stays hidden until a good one arrives.
                    spot.valid = spot.normal.sqrMagnitude > .5f;
                }

                // The fade runs on the spot's own state, so a wheel that leaves the ground fades out at its last contact.
                spot.fade = Mathf.MoveTowards(spot.fade, active ? 1f : 0f, SpotFadePerSecond * Time.unscaledDeltaTime);
                float opacity = wheelSpotStrength * distanceFade * spot.fade;

                // A wheel that was destroyed hides its spot at once instead of fading.
                if (wc == null || !spot.valid || opacity <= .001f)
                {
                    if (spot.renderer.enabled)
                        spot.renderer.enabled = false;

                    continue;
                }

                Vector3 model;
                Quaternion rot;
                wc.GetWheelPose(out model, out rot);

                Vector3 n = spot.normal;
                // Moves the wheel center along the contact normal down onto the contact plane and
                // then lifts it by the hover offset, so the spot stays under the wheel center and
                // not at the raw contact point.
                Vector3 worldPos = model - n * (Vector3.Dot(model - spot.point, n) - SpotHoverMeters);

                Vector3 axle = rot * Vector3.right;
                // Forward lies across the axle in the contact plane, so the long side of the spot
                // follows the rolling direction and turns with steering.
                Vector3 fwd = Vector3.Cross(axle, n);

                if (fwd.sqrMagnitude < 1e-6f)
                    fwd = Vector3.ProjectOnPlane(vehicle.forward, n);

                if (fwd.sqrMagnitude < 1e-6f)
                    fwd = Vector3.ProjectOnPlane(vehicle.up, n);

                spot.tf.SetPositionAndRotation(worldPos, Quaternion.LookRotation(fwd.normalized, n));

                // Scale uses the wheel transform's world Y scale for both axes, which assumes the
                // wheel is scaled evenly.
                float localScaleY = wc.transform.lossyScale.y;
                // With a 0.25 m tire, a 0.35 m radius and size 1, the spot is 0.625 m wide and 0.7
                // m long.
                spot.tf.localScale = new Vector3(wc.width * SpotWidthPerTireWidth * wheelSpotSize * localScaleY, 1f, wc.Radius * SpotLengthPerRadius * wheelSpotSize * localScaleY);

                if (!spot.renderer.enabled)
                    spot.renderer.enabled = true;

                spot.renderer.GetPropertyBlock(_mpb);
                _mpb.SetFloat(IntensityId, opacity);
                spot.renderer.SetPropertyBlock(_mpb);
                drawn++;
            }

            VisibleSpotCount = drawn;
        }

        // Rebuilds lazily: a car assembled under the spawn point has no measurable renderers on the first LateUpdate.
        bool EnsureBuilt()
        {
            if (_built)
            {
                // The built flag alone is not enough: the shadow objects live under a shared
                // container outside the vehicle and can be destroyed without this component.
                if (_bodyTf != null)
                    return true;

                // The shadow objects are gone (for example after a level reload): rebuild under the current container.
                DestroyVisuals();
                _built = false;
            }

            Material material = ResolveMaterial();

            // Without a material the build is retried next frame, unless ResolveMaterial has
            // already disabled the component.
            if (material == null)
                return false;

            Transform vehicle = VehicleTransform;

            if (!MeasureFootprint(vehicle, out Bounds footprint, out float bottomY))
            {
                Debug.LogWarning("[RCCP_FakeShadow] No body renderer found on " + vehicle.name + " - shadow disabled. Enable the component again after the body exists.", this);
                // The component turns itself off, so it stops logging every frame; enabling it
                // again retries the build.
                enabled = false;
                return false;
            }

            _localBottomCentre = new Vector3(footprint.center.x, bottomY, footprint.center.z);
            // The box top never drops below the bottom, which keeps the height extent at zero or
            // more when the wheel contacts sit above the body.
            float boxTop = Mathf.Max(footprint.max.y, bottomY);
            _localBoxCentre = new Vector3(footprint.center.x, (bottomY + boxTop) * .5f, footprint.center.z);
            _localBoxExtents = new Vector3(footprint.extents.x, (boxTop - bottomY) * .5f, footprint.extents.z);

            // Body mesh: soft rounded rectangle in the ground plane at the body bottom; colors carry the opacity.
            RCCP_FakeShadowMath.BuildBodyShadow(footprint.size.x * widthScale + softness, footprint.size.z * lengthScale + softness, softness, cornerRadius, gridSegments, out Vector3[] verts, out Vector3[] normals, out Color[] colors, out int[] tris);

            _bodyMesh = NewMesh("RCCP_FakeShadow", verts, normals, colors, tris);
            _bodyMesh.MarkDynamic();
            _bodyVertices = verts;
            // Must match the clamp inside the mesh builder, so the row loop in BendBody walks the
            // real vertex layout.
            _bodyGridSide = Mathf.Clamp(gridSegments, 2, 64) + 1;
            // Half length includes the softness, so the profile samples reach the faded ends of
            // the shadow.
            _bodyHalfLength = (footprint.size.z * lengthScale + softness) * .5f;
            _bodyBent = false;
            _profileCount = 0;
            _bodyRenderer = NewRenderer("FakeShadow_" + vehicle.name, _bodyMesh, material);
            _bodyTf = _bodyRenderer.transform;

            // Wheel spots need the car controller; _car is set as a side effect of reading
            // VehicleTransform above.
            if (_car != null)
            {
                RCCP_WheelCollider[] wheels = _car.AllWheelColliders;

                // The spot mesh is static and shared by every shadow, and is built only once.
                if (_spotMesh == null)
                {
                    RCCP_FakeShadowMath.BuildSpot(16, out verts, out normals, out colors, out tris);
                    _spotMesh = NewMesh("RCCP_FakeShadowSpot", verts, normals, colors, tris);
                }

                for (int i = 0; i < wheels.Length; i++)
                {
                    if (wheels[i] == null)
                        continue;

                    MeshRenderer renderer = NewRenderer("FakeShadowSpot_" + wheels[i].name, _spotMesh, material);
                    _spots.Add(new Spot { wheel = wheels[i], tf = renderer.transform, renderer = renderer });
                }
            }

            // Forces a ground probe on the next frame, so the new body is placed at once.
            _groundValid = false;
            _built = true;
            return true;
        }

        /// <summary>
        /// Footprint = union of all enabled non-wheel renderer bounds in vehicle-local space (8 corners each); bottom = the lowest wheel contact height, or the footprint bottom without wheels.
        /// </summary>
        bool MeasureFootprint(Transform vehicle, out Bounds footprint, out float bottomY)
        {
            footprint = default;
            bottomY = 0f;
            bool any = false;
            // Bounds are collected in vehicle space, so the footprint stays aligned with the car
            // instead of growing with world rotation.
            Quaternion invRotation = Quaternion.Inverse(vehicle.rotation);
            Vector3 vehiclePosition = vehicle.position;
            RCCP_WheelCollider[] wheels = _car != null ? _car.AllWheelColliders : null;

            foreach (Renderer renderer in vehicle.GetComponentsInChildren<Renderer>(false))
            {
                // Wheels and parts under a wheel model are skipped, so tires do not widen the
                // footprint; disabled renderers are skipped too.
                if (!renderer.enabled || IsWheelPart(renderer.transform, wheels))
                    continue;

                Mesh mesh = null;

                if (renderer is MeshRenderer)
                {
                    MeshFilter filter = renderer.GetComponent<MeshFilter>();
                    mesh = filter != null ? filter.sharedMesh : null;
                }
                else if (renderer is SkinnedMeshRenderer smr)
                    mesh = smr.sharedMesh;

                // Renderers without a mesh, such as particles or lines, are skipped.
                if (mesh == null)
                    continue;

                Bounds localBounds = mesh.bounds;
                Matrix4x4 rendererToWorld = renderer.transform.localToWorldMatrix;

                // The eight corners carry the mesh orientation; every point goes straight into vehicle-local space.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = localBounds.center + Vector3.Scale(localBounds.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                    Vector3 p = invRotation * (rendererToWorld.MultiplyPoint3x4(corner) - vehiclePosition);

                    if (!any)
                    {
                        footprint = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else
                        footprint.Encapsulate(p);
                }
            }

            if (!any)
                return false;

            // Without wheels the bottom is the lowest body corner; any wheel replaces it with the
            // lowest tire contact.
            bottomY = footprint.min.y;

            // Ground height under the body = lowest tire contact: the wheel model position (or the wheel origin without a model) minus the radius, in the body up axis.
            bool hasWheel = false;

            for (int i = 0; wheels != null && i < wheels.Length; i++)
            {
                RCCP_WheelCollider wc = wheels[i];

                if (wc == null)
                    continue;

                Transform model = wc.wheelModel != null ? wc.wheelModel : wc.transform;
                // Contact height is the wheel center minus its radius, scaled by the wheel's world
                // Y scale.
                float contactY = (invRotation * (model.position - vehiclePosition)).y - wc.Radius * wc.transform.lossyScale.y;
                bottomY = hasWheel ? Mathf.Min(bottomY, contactY) : contactY;
                hasWheel = true;
            }

            return true;
        }

        static bool IsWheelPart(Transform t, RCCP_WheelCollider[] wheels)
        {
            for (int i = 0; wheels != null && i < wheels.Length; i++)
            {
                RCCP_WheelCollider wc = wheels[i];

                if (wc != null && (t.IsChildOf(wc.transform) || (wc.wheelModel != null && t.IsChildOf(wc.wheelModel))))
                    return true;
            }

            return false;
        }

        static Mesh NewMesh(string meshName, Vector3[] verts, Vector3[] normals, Color[] colors, int[] tris)
        {
            Mesh mesh = new Mesh { name = meshName, vertices = verts, normals = normals, colors = colors, triangles = tris };
            mesh.RecalculateBounds();
            return mesh;
        }

        static MeshRenderer NewRenderer(string objectName, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(objectName);
            // Shadow objects are parented to one shared container, not to the vehicle, so the
            // vehicle's scale and hierarchy do not affect them.
            go.transform.SetParent(VisualsContainer, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;

            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = mat;
            // A soft analytic shadow must never feed the realtime shadow maps, take probe light, or reproject motion vectors.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            renderer.allowOcclusionWhenDynamic = false;
            // New renderers start hidden; the drive methods switch them on only once a pose and
            // opacity are set.
            renderer.enabled = false;
            return renderer;
        }

        void HideBody()
        {
            CurrentStrength = 0f;

            if (_bodyRenderer != null && _bodyRenderer.enabled)
                _bodyRenderer.enabled = false;
        }

        void HideAll()
        {
            HideBody();

            for (int i = 0; i < _spots.Count; i++)
            {
                if (_spots[i].renderer != null && _spots[i].renderer.enabled)
                    _spots[i].renderer.enabled = false;
            }

            VisibleSpotCount = 0;
        }

        void DestroyVisuals()
        {
            if (_bodyMesh != null)
            {
                // The body mesh belongs to this component and is destroyed here; the shared spot
                // mesh is kept for the other shadows.
                Destroy(_bodyMesh);
                _bodyMesh = null;
            }

            if (_bodyTf != null)
                Destroy(_bodyTf.gameObject);

            _bodyTf = null;
            _bodyRenderer = null;
            _bodyVertices = null;
            _bodyBent = false;
            _profileCount = 0;

            for (int i = 0; i < _spots.Count; i++)
            {
                if (_spots[i].tf != null)
                    Destroy(_spots[i].tf.gameObject);
            }

            _spots.Clear();
        }

        Material ResolveMaterial()
        {
            if (shadowMaterial != null)
                return shadowMaterial;

            RCCP_Settings settings = null;

            // Reading the settings singleton may throw, and that counts as no settings, so the
            // shader fallback still runs.
            try { settings = RCCP_Settings.Instance; }
            catch { settings = null; }

            if (settings != null && settings.fakeShadowMaterial != null)
                return settings.fakeShadowMaterial;

            if (_runtimeMaterial != null)
                return _runtimeMaterial;

            Shader shader = Shader.Find(ShaderName);

            if (shader == null)
            {
                Debug.LogWarning("[RCCP_FakeShadow] Shader '" + ShaderName + "' not found - shadow disabled. In a build, Shader.Find only resolves shaders that a referenced material keeps alive: assign the Shadow Material slot on this component, or Fake Shadow Material on RCCP_Settings.", this);
                // Disables the component so the warning is not repeated every frame.
                enabled = false;
                return null;
            }

            // The runtime material is cached and destroyed in OnDestroy.
            _runtimeMaterial = new Material(shader) { name = "RCCP_FakeShadow (runtime)" };
            return _runtimeMaterial;
        }

        // The camera is looked up at most once a second and shared by all shadows, not once per shadow per frame.
        static RCCP_SceneManager _sceneManager;
        static Camera _sharedCamera;
        static float _nextCameraRefreshAt;

        static Camera ResolveCamera()
        {
            // Between refreshes the cached camera is returned even if it has been destroyed;
            // callers then see it as null through Unity's == check and hide the shadow.
            if (Time.unscaledTime < _nextCameraRefreshAt)
                return _sharedCamera;

            _nextCameraRefreshAt = Time.unscaledTime + CameraRefreshSeconds;

            if (_sceneManager == null)
                _sceneManager = FindAnyObjectByType<RCCP_SceneManager>();

            // The scene manager's active camera comes first, and Camera.main is the fallback.
            _sharedCamera = _sceneManager != null && _sceneManager.activeMainCamera != null ? _sceneManager.activeMainCamera : Camera.main;
            return _sharedCamera;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _sharedCamera = null;
            _sceneManager = null;
            _nextCameraRefreshAt = 0f;
            _visualsContainer = null;
            _spotMesh = null;
        }

        static Transform VisualsContainer
        {
            get
            {
                // The container is made on demand and again after a scene load destroys it, which
                // is the case EnsureBuilt detects.
                if (_visualsContainer == null)
                {
                    GameObject go = new GameObject("RCCP_FakeShadowVisuals");
                    _visualsContainer = go.transform;
                }

                return _visualsContainer;
            }
        }
        static Transform _visualsContainer;

        class Spot
        {
            public RCCP_WheelCollider wheel;
            public Transform tf;
            public MeshRenderer renderer;
            public Vector3 point, normal = Vector3.up;
            public bool valid;
            public float fade;
        }

    }

}
