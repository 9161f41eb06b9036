/*
 * Drives added suspension visuals under visualRoot from the vehicle's wheel models without
 * touching physics. Start validates every binding once and caches neutral data. Any problem calls
 * Fail, which logs the error, stores ValidationError and disables the component. Each LateUpdate
 * runs in a fixed order. It first places the uprights at the wheel centres, then rotates the
 * levers from wheel height. Next it aims and stretches the links in array order, and last it sets
 * the leaf blend shapes. A HashSet shared across the Start checks stops two bindings from driving
 * the same transform. PoseValid turns true only after a full frame completes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QualeVo
{
    /// <summary>
    /// Order 110 makes this component's LateUpdate run after scripts with a lower execution order,
    /// such as those left at the default of 0.
    /// </summary>
    [DefaultExecutionOrder(110)]
    [DisallowMultipleComponent]
    public sealed class RCCP_MechanicalVisualRig : MonoBehaviour
    {
        [Serializable]
        public sealed class WheelBinding
        {
            [Tooltip("Existing RCCP wheel. Its current wheelModel is read every frame.")]
            public RCCP_WheelCollider wheel;
            [Tooltip("Separate upright under Visual Root. Do not assign the native wheel or caliper.")]
            public Transform upright;
            [Tooltip("Upright position offset from the current wheel center, in the non-spinning wheel frame. Zero centers the upright on the wheel.")]
            public Vector3 positionOffset;
            [Tooltip("Fixed upright rotation offset in degrees. This is authored before Play Mode, not captured from an uninitialized solver pose.")]
            public Vector3 rotationOffsetEuler;
            /// <summary>
            /// Converted from rotationOffsetEuler once in Start.
            /// </summary>
            [NonSerialized] internal Quaternion rotationOffset;
        }

        [Serializable]
        public sealed class Link
        {
            [Tooltip("Added moving visual. Author its pivot at Start in the neutral pose.")]
            public Transform part;
            [Tooltip("Start marker. It must not be a child of the driven Part.")]
            public Transform start;
            [Tooltip("End marker. It must not be a child of the driven Part.")]
            public Transform end;
            [Tooltip("Local centerline axis: positive or negative X, Y or Z. Diagonal axes are unsupported.")]
            public Vector3 localAxis = Vector3.forward;
            [Tooltip("Scale only along Local Axis. Disable for fixed-length damper cylinders and rods.")]
            public bool fitLength = true;

            /// <summary>
            /// Cached in Start. The rest direction and rest rotation are stored relative to the
            /// vehicle's transform, so moving or turning the whole car does not read as link
            /// motion.
            /// </summary>
            [NonSerialized] internal Vector3 restDirection;
            [NonSerialized] internal Vector3 restScale;
            [NonSerialized] internal Quaternion restRotation;
            [NonSerialized] internal float restLength;
            /// <summary>
            /// Index of the localScale component to stretch: 0 for X, 1 for Y, 2 for Z.
            /// </summary>
            [NonSerialized] internal int axis;
        }

        [Serializable]
        public sealed class LeafBinding
        {
            [Tooltip("Dedicated leaf with CenterX/Y/Z and EndX/Y/Z shapes. Weight 100 represents one renderer-local metre.")]
            public SkinnedMeshRenderer renderer;
            [Tooltip("Leaf center marker following the axle seat.")]
            public Transform center;
            [Tooltip("Rear leaf endpoint marker. The front end remains at its authored neutral point.")]
            public Transform end;
            [Tooltip("Neutral center from the generated mesh, in renderer-local coordinates.")]
            public Vector3 restCenter;
            [Tooltip("Neutral rear endpoint from the generated mesh, in renderer-local coordinates.")]
            public Vector3 restEnd;

            /// <summary>
            /// Blend shape indices in LeafShapes order. Entries 0 to 2 are the center channels and
            /// entries 3 to 5 are the end channels.
            /// </summary>
            [NonSerialized] internal int[] shapes;
        }

        [Serializable]
        public sealed class LeverBinding
        {
            [Tooltip("Added rocker pivot directly under Visual Root. Native wheel and brake transforms are never assigned here.")]
            public Transform part;
            [Tooltip("Existing RCCP wheel, read only. The current wheelModel is resolved every frame.")]
            public RCCP_WheelCollider wheel;
            [Tooltip("Rotation axis in the neutral pivot's local space. Formula uses positive X on both sides.")]
            public Vector3 localAxis = Vector3.right;
            [Tooltip("Degrees per metre of wheel travel along vehicle up. This visual ratio does not change suspension physics.")]
            public float degreesPerMeter = 360.0f;
            [Tooltip("Maximum visual angle from neutral. Connected visual links fit their length beyond this range.")]
            [Range(0.0f, 89.0f)]
            public float maximumAngle = 45.0f;

            /// <summary>
            /// Last applied angle in degrees, clamped to plus or minus maximumAngle.
            /// </summary>
            public float CurrentAngle { get; internal set; }
            [NonSerialized] internal Quaternion restRotation;
            /// <summary>
            /// Neutral wheel-model height in vehicle-local space, captured in Start.
            /// </summary>
            [NonSerialized] internal float restWheelHeight;
        }

        [Tooltip("Root containing only added mechanism visuals. It must be inside this vehicle and contain no physics components.")]
        public Transform visualRoot;
        [Tooltip("Existing wheels and newly authored upright markers, including additional axles.")]
        public WheelBinding[] wheels = Array.Empty<WheelBinding>();
        [Tooltip("Added links. Fixed damper halves use opposite anchor order with Fit Length disabled.")]
        public Link[] links = Array.Empty<Link>();
        [Tooltip("Optional dedicated leaf meshes. Their independent shape channels follow center and rear endpoint markers.")]
        public LeafBinding[] leaves = Array.Empty<LeafBinding>();
        [Tooltip("Optional visual rockers. Wheel poses are read first, rockers rotate second, then links update in array order.")]
        public LeverBinding[] levers = Array.Empty<LeverBinding>();

        /// <summary>
        /// Set only at the end of a successful Start. Fail clears it.
        /// </summary>
        private bool ready;
        public bool PoseValid { get; private set; }
        public string ValidationError { get; private set; }
        /// <summary>
        /// The order matters because it must match the X, Y, Z indexing used in LateUpdate.
        /// </summary>
        private static readonly string[] LeafShapes = { "CenterX", "CenterY", "CenterZ", "EndX", "EndY", "EndZ" };

        /// <summary>
        /// Validates each lever and records its neutral pose. The pivot must be a direct child of
        /// visualRoot. Passing the driven set from the upright checks means a lever cannot reuse an
        /// upright's transform. A near-zero axis is rejected because the axis is normalized every
        /// frame.
        /// </summary>
        private bool InitializeLevers(HashSet<Transform> driven)
        {
            foreach (LeverBinding lever in levers)
            {
                if (lever == null || !Owned(lever.part) || lever.part.parent != visualRoot ||
                    !lever.wheel || !lever.wheel.wheelModel || !lever.wheel.transform.IsChildOf(transform) ||
                    !driven.Add(lever.part) || !Finite(lever.localAxis) || lever.localAxis.sqrMagnitude < 0.000000999999974f ||
                    !Single.IsFinite(lever.degreesPerMeter) || !Single.IsFinite(lever.maximumAngle) ||
                    lever.maximumAngle < 0f || lever.maximumAngle > 89f)
                {
                    Fail("Levers need distinct added pivots directly under Visual Root, valid wheels, axes and angle limits.");
                    return false;
                }

                // The containment check runs both ways, so the rig can never move a native wheel
                // model.
                if (lever.wheel.wheelModel.IsChildOf(visualRoot) || visualRoot.IsChildOf(lever.wheel.wheelModel))
                {
                    Fail("Native wheel models must remain outside Visual Root.");
                    return false;
                }

                // Height is measured in vehicle-local space, so body pitch or position does not
                // count as wheel travel.
                Vector3 wheelPosition = transform.InverseTransformPoint(lever.wheel.wheelModel.position);
                if (!Finite(wheelPosition) || !Finite(lever.part.localRotation))
                {
                    Fail("A lever neutral pose is nonfinite.");
                    return false;
                }

                lever.restRotation = lever.part.localRotation;
                lever.restWheelHeight = wheelPosition.y;
                lever.CurrentAngle = 0f;
            }

            return true;
        }

        private bool UpdateLevers()
        {
            foreach (LeverBinding lever in levers)
            {
                if (!lever.part || !lever.wheel || !lever.wheel.wheelModel)
                {
                    Fail("A lever pivot or its wheel model was removed.");
                    return false;
                }

                Vector3 wheelPosition = transform.InverseTransformPoint(lever.wheel.wheelModel.position);
                // Example: the wheel sits 0.05 m above its neutral height with 360 degrees per
                // metre, which gives 18 degrees. A 0.2 m rise would give 72 degrees, clamped to
                // the 45 degree limit.
                float angle = (wheelPosition.y - lever.restWheelHeight) * lever.degreesPerMeter;
                if (!Finite(wheelPosition) || !Single.IsFinite(angle))
                {
                    Fail("A lever wheel pose is nonfinite.");
                    return false;
                }

                lever.CurrentAngle = Mathf.Clamp(angle, -lever.maximumAngle, lever.maximumAngle);
                // The rotation is applied on top of the neutral local rotation, so an angle of 0
                // restores the authored pose.
                lever.part.localRotation = lever.restRotation *
                                           Quaternion.AngleAxis(lever.CurrentAngle, lever.localAxis.normalized);
            }

            return true;
        }

        private void Start()
        {
            // visualRoot must be a strict descendant of this vehicle. At least one wheel binding
            // is required, while the link, leaf and lever arrays may be empty but not null.
            if (!visualRoot || visualRoot == transform || !visualRoot.IsChildOf(transform) ||
                wheels == null || wheels.Length == 0 || links == null || leaves == null || levers == null)
            {
                Fail("Assign a separate Visual Root, wheel bindings and link array.");
                return;
            }

            // The search includes inactive children, so a disabled collider still fails the check.
            if (visualRoot.GetComponentInChildren<Collider>(true) ||
                visualRoot.GetComponentInChildren<Rigidbody>(true) ||
                visualRoot.GetComponentInChildren<RCCP_WheelCollider>(true))
            {
                Fail("Visual Root must not contain physics components.");
                return;
            }

            var driven = new HashSet<Transform>();
            foreach (WheelBinding binding in wheels)
            {
                // Owned requires the upright to be strictly under visualRoot. A failed driven.Add
                // means the same upright was assigned twice.
                if (binding == null || !binding.wheel || !binding.wheel.wheelModel || !binding.wheel.transform.IsChildOf(transform) ||
                    !Owned(binding.upright) || !driven.Add(binding.upright))
                {
                    Fail("Assign distinct added uprights and existing wheels from this vehicle.");
                    return;
                }

                Transform model = binding.wheel.wheelModel;
                if (model.IsChildOf(visualRoot) || visualRoot.IsChildOf(model))
                {
                    Fail("Native wheel models must remain outside Visual Root.");
                    return;
                }

                if (!Finite(binding.positionOffset) || !Finite(binding.rotationOffsetEuler))
                {
                    Fail("Upright offsets are nonfinite.");
                    return;
                }

                binding.rotationOffset = Quaternion.Euler(binding.rotationOffsetEuler);
            }

            // Lever checks run after the uprights and before the links, so all three share one
            // duplicate set.
            if (!InitializeLevers(driven))
                return;

            foreach (Link link in links)
            {
                if (link == null || !Owned(link.part) || !link.start || !link.end || !link.start.IsChildOf(transform) ||
                    !link.end.IsChildOf(transform) || link.start.IsChildOf(link.part) || link.end.IsChildOf(link.part) || !driven.Add(link.part))
                {
                    Fail("Links need distinct added parts and independent markers inside this vehicle.");
                    return;
                }

                Vector3 axisVector = link.localAxis.normalized;
                // Accepts only axes within a tiny tolerance of X, Y or Z, in either sign. For
                // example, (0,0,-1) gives 2, while a diagonal such as (1,1,0) normalized gives -1
                // and fails below.
                link.axis = Mathf.Abs(axisVector.x) > 0.99999f ? 0 : Mathf.Abs(axisVector.y) > 0.99999f ? 1 : Mathf.Abs(axisVector.z) > 0.99999f ? 2 : -1;
                Vector3 difference = link.end.position - link.start.position;
                // The pivot must be within 1 mm of Start, and the part's axis must point almost
                // exactly at End, which is a dot product of at least 0.999.
                if (link.axis < 0 || !Finite(difference) || difference.magnitude < 0.00001f ||
                    Vector3.Distance(link.part.position, link.start.position) > 0.001f ||
                    Vector3.Dot(link.part.TransformDirection(axisVector), difference.normalized) < 0.999f)
                {
                    Fail("Author each link at Start, with its local centerline axis pointing towards End.");
                    return;
                }

                link.restLength = difference.magnitude;
                link.restDirection = transform.InverseTransformDirection(difference).normalized;
                // Rest rotation relative to the vehicle, so LateUpdate can re-express it in the
                // current vehicle frame.
                link.restRotation = Quaternion.Inverse(transform.rotation) * link.part.rotation;
                link.restScale = link.part.localScale;
                // A positive scale is required because fitLength multiplies one component of this
                // rest scale.
                if (link.restScale.x <= 0f || link.restScale.y <= 0f || link.restScale.z <= 0f || !Finite(link.restScale))
                {
                    Fail("Moving visuals require positive finite scale.");
                    return;
                }
            }

            // Rejects the same renderer listed in two leaf bindings.
            var renderers = new HashSet<SkinnedMeshRenderer>();
            foreach (LeafBinding leaf in leaves)
            {
                if (leaf == null || !leaf.renderer || !leaf.renderer.sharedMesh || !Owned(leaf.renderer.transform) ||
                    !leaf.center || !leaf.end || !leaf.center.IsChildOf(transform) || !leaf.end.IsChildOf(transform) ||
                    !Finite(leaf.restCenter) || !Finite(leaf.restEnd) || !renderers.Add(leaf.renderer))
                {
                    Fail("Assign distinct dedicated leaf renderers, neutral points and attachment markers.");
                    return;
                }

                leaf.shapes = new int[LeafShapes.Length];
                for (int index = 0; index < LeafShapes.Length; index++)
                {
                    // GetBlendShapeIndex returns -1 when the mesh has no shape by that name.
                    leaf.shapes[index] = leaf.renderer.sharedMesh.GetBlendShapeIndex(LeafShapes[index]);
                    if (leaf.shapes[index] < 0)
                    {
                        Fail("A leaf is missing the independent " + LeafShapes[index] + " shape.");
                        return;
                    }
                }
            }

            // Reached only when every check passes. Because Start runs once, a component that
            // fails stays inert even if it is enabled again.
            ready = true;
            ValidationError = null;
        }

        private void LateUpdate()
        {
            // Cleared first, so an early return or a failure leaves the pose marked invalid for
            // this frame.
            PoseValid = false;
            if (!ready)
                return;

            foreach (WheelBinding binding in wheels)
            {
                if (!binding.wheel || !binding.wheel.wheelModel || !binding.upright)
                {
                    Fail("A wheel model or visual upright was removed.");
                    return;
                }

                Quaternion alignment = Alignment(binding.wheel);
                // The offset is rotated by the wheel alignment, so it follows steer, camber and
                // caster but not wheel spin.
                Vector3 position = binding.wheel.wheelModel.position + alignment * binding.positionOffset;
                if (!Finite(position) || !Finite(alignment))
                {
                    Fail("Wheel pose is nonfinite.");
                    return;
                }

                binding.upright.SetPositionAndRotation(position, alignment * binding.rotationOffset);
            }

            // Levers update after the uprights and before the links, so links anchored to lever
            // markers read this frame's rotation.
            if (!UpdateLevers())
                return;

            foreach (Link link in links)
            {
                if (!link.part || !link.start || !link.end)
                {
                    Fail("A visual link attachment was removed.");
                    return;
                }

                Vector3 difference = link.end.position - link.start.position;
                float length = difference.magnitude;
                if (!Finite(difference) || length < 0.00001f)
                {
                    Fail("A visual link has invalid or coincident endpoints.");
                    return;
                }

                // Turns the rest direction to the current direction in vehicle space, applies that
                // turn to the rest rotation, then converts the result back to world space.
                Quaternion rotation = transform.rotation *
                                      Quaternion.FromToRotation(link.restDirection, transform.InverseTransformDirection(difference).normalized) *
                                      link.restRotation;
                link.part.SetPositionAndRotation(link.start.position, rotation);
                if (link.fitLength)
                {
                    Vector3 scale = link.restScale;
                    // Example: with a rest length of 0.4 m, a current length of 0.5 m and axis 2,
                    // localScale.z becomes 1.25 times the rest value. The other two components
                    // stay at rest.
                    scale[link.axis] *= length / link.restLength;
                    link.part.localScale = scale;
                }
            }

            foreach (LeafBinding leaf in leaves)
            {
                if (!leaf.renderer || !leaf.center || !leaf.end)
                {
                    Fail("A leaf attachment was removed.");
                    return;
                }

                Transform mesh = leaf.renderer.transform;
                // Marker offsets from the neutral points are measured in renderer-local metres.
                Vector3 center = mesh.InverseTransformPoint(leaf.center.position) - leaf.restCenter;
                Vector3 rear = mesh.InverseTransformPoint(leaf.end.position) - leaf.restEnd;
                if (!Finite(center) || !Finite(rear))
                {
                    Fail("A leaf attachment is nonfinite.");
                    return;
                }

                for (int axis = 0; axis < 3; axis++)
                {
                    // Weight 100 per metre, so an offset of 0.02 m gives a weight of 2. A negative
                    // offset gives a negative weight.
                    leaf.renderer.SetBlendShapeWeight(leaf.shapes[axis], center[axis] * 100f);
                    leaf.renderer.SetBlendShapeWeight(leaf.shapes[axis + 3], rear[axis] * 100f);
                }
            }

            PoseValid = true;
        }

        /// <summary>
        /// True only for a transform strictly below visualRoot, never visualRoot itself.
        /// </summary>
        private bool Owned(Transform part) => part && part != visualRoot && part.IsChildOf(visualRoot);

        /// <summary>
        /// Uses the wheel's own alignment when physicalAlignment is set. Otherwise it builds one
        /// from steer, camber and caster, with the sign of camber and caster flipped for wheels at
        /// a negative local X, which mirrors the two sides.
        /// </summary>
        private static Quaternion Alignment(RCCP_WheelCollider wheel)
        {
            if (wheel.physicalAlignment)
                return wheel.GetAlignmentRotation();

            // A nonfinite steer angle is treated as straight ahead.
            float steer = Single.IsFinite(wheel.SteerAngleDeg) ? wheel.SteerAngleDeg : 0f;
            Transform transform = wheel.transform;
            int side = transform.localPosition.x < 0.0f ? -1 : 1;
            Quaternion value = transform.rotation * Quaternion.Euler(0f, steer, 0f);
            value = Quaternion.AngleAxis(wheel.camber * side, transform.forward) * value;
            return Quaternion.AngleAxis(wheel.caster * side, transform.right) * value;
        }

        private static bool Finite(Vector3 value) => Single.IsFinite(value.x) && Single.IsFinite(value.y) && Single.IsFinite(value.z);
        private static bool Finite(Quaternion value) => Single.IsFinite(value.x) && Single.IsFinite(value.y) && Single.IsFinite(value.z) && Single.IsFinite(value.w);

        /// <summary>
        /// Turning off enabled stops LateUpdate. Along with ready being false, this keeps the rig
        /// from posing again.
        /// </summary>
        private void Fail(string message)
        {
            ready = false;
            ValidationError = message;
            enabled = false;
            Debug.LogError("Mechanical visual rig: " + message, this);
        }

        private void OnDisable()
        {
            PoseValid = false;
        }
    }
}
