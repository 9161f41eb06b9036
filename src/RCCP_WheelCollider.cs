using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// One wheel of a vehicle. It holds the wheel's settings for the wheel solver, takes the solver's drive, brake and
    /// steer inputs, reads back what the solver published for it (contact, load, spin, slip) and poses the wheel model.
    /// The transform is the top of the suspension: local up is the travel axis, local forward the rolling direction.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    public class RCCP_WheelCollider : RCCP_Component
    {
        [Tooltip("Radius, mass, suspension and legacy friction curves of the wheel. Distances are in the transform's local meters.")]
        public RCCP_WheelSettings wheelSettings = RCCP_WheelSettings.Default;

        [Tooltip("Suspension extras and tire values for the wheel solver. Used only when the wheel data version is 1 or higher.")]
        [SerializeField] private RCCP_WheelData wheelData;

        [Tooltip("Version of the wheel data. 0 means none was saved; the wheel solver then converts the legacy settings in memory.")]
        [SerializeField] private int wheelDataVersion = 0;

        [Tooltip("The visual wheel. Leave it empty for a wheel without a model.")]
        public Transform wheelModel;

        [Tooltip("Places and spins the wheel model from the wheel solver's results.")]
        public bool alignWheels = true;

        [Tooltip("Tire width in meters.")]
        [Min(0f)]
        public float width = 0.25f;

        [Tooltip("Lays skidmarks where the wheel skids, on the skidmarks of the surface under it (RCCP_GroundMaterials).")]
        public bool drawSkid = true;

        [Tooltip("Simulates camber, caster and toe in the wheel solver. When off, they only pose the wheel model.")]
        public bool physicalAlignment = false;

        [Tooltip("Camber in degrees. Mirrored on wheels at negative local x.")]
        [Range(-15f, 15f)]
        public float camber = 0f;

        [Tooltip("Caster in degrees. Mirrored on wheels at negative local x.")]
        [Range(-15f, 15f)]
        public float caster = 0f;

        [Tooltip("Toe in degrees; positive turns the front of the wheel inward.")]
        [Range(-10f, 10f)]
        public float toe = 0f;

        [Tooltip("Camber change in degrees per meter of compression away from rest.")]
        public float camberGain = 0f;

        [Tooltip("Lateral grip from camber, from 0 to 5 (unitless).")]
        [Range(0f, 5f)]
        public float camberStiffness = 0f;

        /// <summary>
        /// The axle this wheel belongs to; the axle sets it when enabled.
        /// </summary>
        [NonSerialized] public RCCP_Axle connectedAxle;

        /// <summary>
        /// Drive torque (N m, signed) and brake capacity (N m, not negative) the wheel solver applies this step.
        /// </summary>
        [NonSerialized] public float solverDrive, solverBrake;

        /// <summary>
        /// Steer angle in degrees. The solver's steering limiter writes the clamped angle back.
        /// </summary>
        [NonSerialized] public float solverSteerDeg;

        /// <summary>
        /// Surface grip scales along and across the wheel; 1 is the tire's own grip.
        /// </summary>
        [NonSerialized] public float solverMuLongitudinal = 1f, solverMuLateral = 1f;

        /// <summary>
        /// The wheel takes part in the solve.
        /// </summary>
        [NonSerialized] public bool solverLive = true;

        /// <summary>
        /// Clears the wheel's solver state once at the next step.
        /// </summary>
        [NonSerialized] public bool solverResetRequested;

        /// <summary>
        /// The wheel solver owns this wheel; it sets and clears this.
        /// </summary>
        [NonSerialized] public bool solverDriven;

        /// <summary>
        /// Brake and drive fractions left by ABS and TCS; the solver restores them to 1 when it takes the wheel.
        /// </summary>
        [NonSerialized] public float absBrakeFraction = 1f, tcsDriveFraction = 1f;

        /// <summary>
        /// Bumped on every settings change, so the solver converts the wheel again.
        /// </summary>
        [NonSerialized] public int settingsRevision;

        /// <summary>
        /// The solver's results for this wheel, written after every step.
        /// </summary>
        [NonSerialized] internal RCCP_WheelPublished published;

        /// <summary>
        /// Peak grips scaled by the surface, and the lateral peak slip, written with the results.
        /// </summary>
        [NonSerialized] public float publishedPeakGripLongitudinal, publishedPeakGripLateral, publishedPeakSlipLateral;

        /// <summary>
        /// Steer angle in degrees that a bent wheel adds to its steering; RCCP_DamageMechanics sets it.
        /// </summary>
        [NonSerialized] public float damageSteerBias;

        /// <summary>
        /// Wobble of a flat wheel's model as it turns, in degrees at full flat.
        /// </summary>
        [NonSerialized] public float deflationWobble;

        /// <summary>
        /// True from the start of a leak until the wheel is inflated again.
        /// </summary>
        [NonSerialized] public bool deflated;

        /// <summary>
        /// How flat the tire is: 0 full, 1 flat.
        /// </summary>
        [NonSerialized] public float deflationT;

        /// <summary>
        /// Share of the grip a fully flat tire loses.
        /// </summary>
        private const float FlatGripLoss = 0.4f;

        private float deflationRate, addedBrakeTorque;

        public int WheelDataVersion => wheelDataVersion;

        /// <summary>
        /// Wheel centre offset from the transform in local meters (the top of the suspension travel).
        /// </summary>
        public Vector3 EngineCenter => wheelSettings.center;

        /// <summary>
        /// Radius in local meters; multiply by lossyScale.y for world meters.
        /// </summary>
        public float Radius => wheelSettings.radius;

        /// <summary>
        /// The wheel data the solver uses: the saved data with any changed legacy friction curve derived again, or, for
        /// version 0, the data converted from the legacy settings.
        /// </summary>
        public RCCP_WheelData EffectiveWheelData
        {
            get
            {
                RCCP_LegacyWheelData legacy = ReadLegacyData();
                if (wheelDataVersion == 0)
                    return RCCP_WheelConversion.FromLegacy(in legacy, out _);

                RCCP_WheelConversion.SyncTire(ref wheelData, in legacy);
                return wheelData;
            }
        }

        public bool IsLive => solverLive;

        public bool IsGrounded => published.grounded;

        public bool isGrounded => published.grounded;

        /// <summary>
        /// Contact point in world space; zero while airborne.
        /// </summary>
        public Vector3 ContactPoint => published.contactPoint;

        public Vector3 ContactNormal => published.contactNormal;

        /// <summary>
        /// Wheel centre in world space.
        /// </summary>
        public Vector3 HubPosition => published.hub;

        /// <summary>
        /// Load on the tire along the contact normal, in N.
        /// </summary>
        public float NormalLoadN => published.normalLoad;

        /// <summary>
        /// Wheel speed in revolutions per minute.
        /// </summary>
        public float Rpm => published.omega * (60f / (2f * Mathf.PI));

        public float AppliedMotorTorque => published.appliedDrive;

        public float AppliedBrakeTorque => published.appliedBrake;

        /// <summary>
        /// The steer angle in degrees the wheel model shows.
        /// </summary>
        public float SteerAngleDeg => solverSteerDeg;

        /// <summary>
        /// The legacy settings with the world scale, as the conversion to the solver's settings takes them.
        /// </summary>
        public RCCP_LegacyWheelData ReadLegacyData()
        {
            RCCP_WheelSettings w = wheelSettings;
            return new RCCP_LegacyWheelData
            {
                radius = w.radius,
                suspensionDistance = w.suspensionDistance,
                targetPosition = w.targetPosition,
                spring = w.spring,
                damper = w.damper,
                forceAppPointDistance = w.forceAppPointDistance,
                lossyScaleY = transform.lossyScale.y,
                wheelMass = w.mass,
                fwdExtremumSlip = w.forwardFriction.extremumSlip,
                fwdExtremumValue = w.forwardFriction.extremumValue,
                fwdAsymptoteSlip = w.forwardFriction.asymptoteSlip,
                fwdAsymptoteValue = w.forwardFriction.asymptoteValue,
                sideExtremumSlip = w.sidewaysFriction.extremumSlip,
                sideExtremumValue = w.sidewaysFriction.extremumValue,
                sideAsymptoteSlip = w.sidewaysFriction.asymptoteSlip,
                sideAsymptoteValue = w.sidewaysFriction.asymptoteValue
            };
        }

        /// <summary>
        /// Camber, caster and toe for the solver; side is -1 for a wheel at negative local x, so one setting leans both
        /// sides alike.
        /// </summary>
        public RCCP_WheelAlignmentInput GetAlignmentInput()
        {
            return new RCCP_WheelAlignmentInput
            {
                enabled = physicalAlignment,
                camberDeg = camber,
                casterDeg = caster,
                toeDeg = toe,
                camberGain = camberGain,
                camberStiffness = camberStiffness,
                side = transform.localPosition.x < 0f ? -1f : 1f
            };
        }

        /// <summary>
        /// World rotation of the wheel without its spin: the solver's aligned axes with physical alignment, otherwise the
        /// steer angle with camber and caster mirrored by side.
        /// </summary>
        public Quaternion GetAlignmentRotation()
        {
            if (physicalAlignment && published.hasAlignment)
                return transform.rotation * published.alignmentRotationLocal;

            float side = transform.localPosition.x < 0f ? -1f : 1f;
            Quaternion rotation = transform.rotation * Quaternion.Euler(0f, SteerAngleDeg, 0f);
            rotation = Quaternion.AngleAxis(camber * side, transform.forward) * rotation;
            return Quaternion.AngleAxis(caster * side, transform.right) * rotation;
        }

        /// <summary>
        /// Where the wheel model goes: the published hub, turned by the alignment and the spin angle.
        /// </summary>
        public void GetWheelPose(out Vector3 position, out Quaternion rotation)
        {
            position = transform.TransformPoint(published.hubLocal);
            rotation = GetAlignmentRotation() * Quaternion.Euler(published.spinAngleDeg, 0f, 0f);
        }

        /// <summary>
        /// The ground contact in the form of the engine's wheel hit. False while airborne.
        /// </summary>
        public bool GetGroundHit(out WheelHit hit)
        {
            hit = new WheelHit
            {
                point = published.contactPoint,
                normal = published.contactNormal,
                collider = published.contactCollider,
                force = published.suspensionForce,
                forwardDir = published.forwardDir,
                sidewaysDir = published.sidewaysDir,
                forwardSlip = published.forwardSlipLegacy,
                sidewaysSlip = published.sidewaysSlipLegacy
            };
            return published.grounded;
        }

        /// <summary>
        /// Clears the wheel's solver state (spin, slip, suspension and contact memory) at the next step.
        /// </summary>
        public void ResetWheelState()
        {
            solverResetRequested = true;
        }

        /// <summary>
        /// Starts a leak that leaves the tire flat after the given seconds (at once for 0).
        /// </summary>
        public void Deflate(float duration = 0f)
        {
            deflated = true;
            deflationRate = duration > 0f ? 1f / duration : float.PositiveInfinity;
        }

        /// <summary>
        /// The loose pieces this wheel left behind when it was knocked off (a copy of its model as a body of its own); a piece
        /// destroyed since counts as gone.
        /// </summary>
        [NonSerialized] public List<GameObject> detachedDebris = new List<GameObject>();

        /// <summary>
        /// The slip the skid follows: forward and sideways slip together.
        /// </summary>
        public float TotalSlip => new Vector2(published.forwardSlipLegacy, published.sidewaysSlipLegacy).magnitude;

        /// <summary>
        /// The wheel's part of a repair: the wheel carries the vehicle again with its model shown, the tire gets its
        /// pressure back, and debris destroyed since leaves the list.
        /// </summary>
        public void OnRepair()
        {
            enabled = true;
            solverLive = true;
            if (wheelModel)
                wheelModel.gameObject.SetActive(true);
            Inflate();
            detachedDebris.RemoveAll(piece => piece == null);
        }

        /// <summary>
        /// Gives the tire its full pressure and grip back.
        /// </summary>
        public void Inflate()
        {
            deflated = false;
            deflationT = deflationRate = 0f;
            solverMuLongitudinal = solverMuLateral = 1f;
        }

        /// <summary>
        /// Adds brake torque (N m) to the next step only, on top of what the axle brakes.
        /// </summary>
        public void AddBrakeTorque(float torque)
        {
            addedBrakeTorque += Mathf.Max(0f, torque);
        }

        /// <summary>
        /// The brake torque added since the last step; cleared by reading it.
        /// </summary>
        internal float TakeAddedBrakeTorque()
        {
            float torque = addedBrakeTorque;
            addedBrakeTorque = 0f;
            return torque;
        }

        /// <summary>
        /// The entry of RCCP_GroundMaterials under the wheel; -1 while airborne or without the asset.
        /// </summary>
        [NonSerialized] public int groundIndex = -1;

        /// <summary>
        /// How far the tire slips past the skid slip of the surface; 0 while it grips.
        /// </summary>
        [NonSerialized] public float skidAmount;

        // The last skidmark section this wheel laid, so the next one joins it; -1 starts a new strip.
        private int lastSkidmark = -1;

        private void FixedUpdate()
        {
            // A flat tire grips less.
            if (deflated)
                deflationT = Mathf.MoveTowards(deflationT, 1f, deflationRate * Time.fixedDeltaTime);
            float flatGrip = deflated ? 1f - FlatGripLoss * deflationT : 1f;

            // The surface sets the grip of the next solver step, and the slip of this one decides the skid.
            RCCP_GroundMaterials ground = RCCP_GroundMaterials.Instance;
            groundIndex = ground && IsLive && IsGrounded ? ground.FrictionIndex(published.contactCollider) : -1;
            if (groundIndex < 0)
            {
                if (deflated)
                    solverMuLongitudinal = solverMuLateral = flatGrip;
                skidAmount = 0f;
                lastSkidmark = -1;
                return;
            }

            RCCP_GroundMaterials.GroundMaterialFrictions surface = ground.frictions[groundIndex];
            solverMuLongitudinal = surface.forwardStiffness * flatGrip;
            solverMuLateral = surface.sidewaysStiffness * flatGrip;

            float slip = new Vector2(published.forwardSlipLegacy, published.sidewaysSlipLegacy).magnitude;
            skidAmount = Mathf.Max(0f, slip - surface.slip);

            RCCP_Skidmarks skidmarks = drawSkid && skidAmount > 0f ? ground.Skidmarks(groundIndex) : null;
            lastSkidmark = skidmarks ? skidmarks.AddSkidMark(published.contactPoint, published.contactNormal, Mathf.Clamp01(skidAmount), width, lastSkidmark) : -1;
        }

        private void LateUpdate()
        {
            // A wheel the solver does not drive keeps its model where the scene put it.
            if (!wheelModel || !alignWheels || !solverDriven)
                return;

            GetWheelPose(out Vector3 position, out Quaternion rotation);

            // A flat wheel's model wobbles once a turn.
            if (deflationT > 0f)
                rotation *= Quaternion.Euler(0f, Mathf.Sin(published.spinAngleDeg * Mathf.Deg2Rad) * deflationWobble * deflationT, 0f);

            wheelModel.SetPositionAndRotation(position, rotation);
        }
    }
}
