/*
 * Data records for the wheel solver: fixed per-wheel constants in local space; a per-vehicle slot
 * with wheel and sample counts, substeps, layer mask, timestep, pose, body state, and linear and
 * angular impulse; a per-wheel step input and output; and an internal record of published wheel
 * state. The string constant names the solver phase.
 */
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    [MovedFrom(true, "", null, null)]
    public static class RCCP_WheelSolverVersion
    {
        /// <summary>
        /// A const string is copied into each assembly that reads it, so a change only takes effect
        /// there once that assembly is rebuilt.
        /// </summary>
        public const string Phase = "Phase0";
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_WheelSolverConstants
    {
        public Vector3 localAnchor;
        public Vector3 localAxis;
        public Vector3 localForward;
        public Vector3 localWheelPosition;

        public float radius;
        public float travel;
        public float forceAppPointDistance;
        public float inertia;
        public float sprungMass;
        public float antiRoll;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_WheelSolverSlot
    {
        public int firstWheel;
        public int wheelCount;
        public int firstSample;
        public int samplesPerWheel;
        public int substeps;
        /// <summary>
        /// Unity layer mask: bit n set includes layer n, so 1 &lt;&lt; 8 = 256 selects layer 8
        /// alone and -1 selects every layer.
        /// </summary>
        public int layerMask;
        public float deltaTime;

        public Vector3 position;
        public Quaternion rotation;
        public RCCP_BodyState body;

        public Vector3 linearImpulse;
        public Vector3 angularImpulse;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_WheelStepInput
    {
        public bool grounded;
        public Vector3 contactPoint;
        public Vector3 forcePoint;
        public Vector3 axis;
        public Vector3 longitudinal;
        public Vector3 lateral;
        public float suspensionForce;
        public float normalLoad;
        public float referenceLoad;
        public float cornerMass;
        public float radius;
        public float inertia;
        public float driveTorque;
        public float brakeTorque;
        public float muScaleLongitudinal;
        public float muScaleLateral;
        /// <summary>
        /// Camber here is in radians, while RCCP_WheelAlignmentInput uses degrees; 3 degrees is
        /// about 0.0524 radians.
        /// </summary>
        public float camberRadians;
        public float camberStiffness;
        public Vector3 wheelForward;
        public Vector3 wheelRight;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_WheelStepOutput
    {
        public Vector3 impulse;
        public float longitudinalForce;
        public float lateralForce;
        public float slipRatio;
        public float slipLateral;
        public float normalizedSlip;
        public float effectiveSlipLateral;
        public float maxInertiaRatio;
        public float coneRatio;
        public bool locked;
    }

    [MovedFrom(true, "", null, null)]
    internal struct RCCP_WheelPublished
    {
        public bool grounded;
        public bool wallContact;
        public bool bottomed;
        public Vector3 hub;
        public Vector3 contactPoint;
        public Vector3 contactNormal;
        public Vector3 forwardDir;
        public Vector3 sidewaysDir;
        public Vector3 hubLocal;
        /// <summary>
        /// A reference-type field, so copies of this struct share the same collider object.
        /// </summary>
        public Collider contactCollider;

        public float compression01;
        public float suspensionForce;
        public float normalLoad;
        public float omega;
        public float spinAngleDeg;
        public float slipRatio;
        public float slipAngleDeg;
        public float normalizedSlip;
        public float forwardSlipLegacy;
        public float sidewaysSlipLegacy;
        public float longitudinalForce;
        public float lateralForce;
        public float appliedDrive;
        public float appliedBrake;
        public bool hasAlignment;
        public Quaternion alignmentRotationLocal;
        public float effectiveSlipAngleDeg;
    }
}
