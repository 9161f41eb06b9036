/*
 * Connects one vehicle's wheel colliders to a shared, batched wheel solver whose data lives in
 * native arrays. On enable it collects the wheels from the vehicle's axles into slots and
 * registers with the solver world. Bind then receives a base index and converts each wheel's
 * settings into the shared constant, contact, suspension and tire arrays at that offset. Each
 * fixed step, Gather checks for teleports and for mass, inertia, geometry or settings changes. It
 * reconverts or patches only what changed, then writes per-wheel inputs and one substep count for
 * the whole vehicle. Apply copies the solved contacts, slips and forces back onto each wheel's
 * published data, and Unbind hands the wheels back and clears teleport history.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Runs the shared wheel model for one RCC P vehicle.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DefaultExecutionOrder(+1)]
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public class RCCP_WheelSolver : RCCP_Component
    {
        /// <summary>
        /// The vehicle's rigidbody, taken from the car controller in OnEnable; it stays null if no
        /// controller was present.
        /// </summary>
        internal Rigidbody Body => body;
        private Rigidbody body;
        /// <summary>
        /// Wheel slots in axle order, left before right; slot w maps to the global index FirstWheel
        /// + w once bound.
        /// </summary>
        private RCCP_WheelCollider[] wheels;
        /// <summary>
        /// Owning axle for each slot, used to pair wheels for anti-roll and to find steering axles.
        /// </summary>
        private RCCP_Axle[] wheelAxles;
        /// <summary>
        /// Wheel settingsRevision seen at the last conversion; a mismatch in Gather forces a
        /// reconversion.
        /// </summary>
        private int[] revisions;
        /// <summary>
        /// Last local position, rotation and lossy scale read by ReadGeometry, kept so the next
        /// read can detect a moved wheel.
        /// </summary>
        private Vector3[] relativePositions;
        private Quaternion[] relativeRotations;
        private Vector3[] wheelScales;
        /// <summary>
        /// Per-step scratch flags, filled in Gather's first wheel loop and read in its second.
        /// </summary>
        private bool[] geometryChanged;
        /// <summary>
        /// Sprung mass per wheel from the distribution solve, with any override already applied.
        /// </summary>
        private float[] sprungMass;
        /// <summary>
        /// Hub offsets from the centre of mass along local x and z, which feed the sprung-mass
        /// split and the angular effective mass.
        /// </summary>
        private float[] stationsX;
        private float[] stationsZ;
        /// <summary>
        /// Snapshot of body mass, centre of mass and inertia taken by SolveSprungMass; Gather
        /// compares the live body against it to decide whether to solve again.
        /// </summary>
        private float massForSprings;
        private Vector3 centerForSprings;
        private Vector3 inertiaForSprings;
        private Quaternion inertiaRotationForSprings;
        private float angularMass;
        /// <summary>
        /// Step and gravity that the derived suspension data was last built for; setting
        /// derivedForStep to -1 makes the next Gather rebuild it.
        /// </summary>
        private float derivedForStep = -1f;
        private float derivedForGravity = -1f;
        /// <summary>
        /// Limits the version-0 data warning to one per solver instance.
        /// </summary>
        private bool warnedFallback;
        /// <summary>
        /// Bit mask of every layer that collides with the first wheel's layer, handed to the solver
        /// each step.
        /// </summary>
        private int layerMask;
        // Last sampled body position and velocity, used to detect teleports.
        private bool hasPreviousSample;
        private Vector3 lastPosition, lastVelocity;
        /// <summary>
        /// Set on each Gather when the continuity check fired; TeleportResets counts how often that
        /// happened.
        /// </summary>
        internal bool TeleportDetectedLastStep;
        internal int TeleportResets;
        /// <summary>
        /// Base index into the shared arrays, or -1 while not bound.
        /// </summary>
        internal int FirstWheel { get; private set; } = -1;

        /// <summary>
        /// Number of wheel-collider slots owned by this vehicle.
        /// </summary>
        public int WheelCount => wheels == null ? 0 : wheels.Length;

        /// <summary>
        /// True once any slot's collider has been destroyed, because Unity compares destroyed
        /// objects equal to null.
        /// </summary>
        internal bool HasDestroyedWheel
        {
            get
            {
                for (int w = 0; w < WheelCount; w++)
                {
                    if (wheels[w] == null)
                        return true;
                }
                return false;
            }
        }

        internal int SamplesPerWheel
        {
            get
            {
                // Builds settings from zero arguments only to ask the contact model how many
                // samples it uses per wheel.
                RCCP_ContactSettings c = RCCP_ContactSettings.Create(0f, 0f);
                return RCCP_WheelContact.SampleCount(in c);
            }
        }

        public override void OnEnable()
        {
            base.OnEnable();
            if (CarController == null)
                return;
            body = CarController.Rigid;
            // Counting first sizes the arrays exactly; an axle with neither collider adds nothing.
            RCCP_Axle[] axles = CarController.GetComponentsInChildren<RCCP_Axle>();
            int count = 0;
            for (int a = 0; a < axles.Length; a++)
            {
                if (axles[a].leftWheelCollider != null)
                    count++;
                if (axles[a].rightWheelCollider != null)
                    count++;
            }
            // Zero wheels, or more than the integrator supports, disables the component before
            // anything is allocated or registered.
            if (count == 0 || count > RCCP_WheelIntegrator.MaxWheels)
            {
                Debug.LogError("[RCCP_WheelSolver] " + CarController.name + ": requires 1 to " + RCCP_WheelIntegrator.MaxWheels.ToString() + " wheels.", this);
                enabled = false;
                return;
            }
            // Wheel slots and their owning axles share slot order.
            wheels = new RCCP_WheelCollider[count];
            wheelAxles = new RCCP_Axle[count];
            revisions = new int[count];
            relativePositions = new Vector3[count];
            relativeRotations = new Quaternion[count];
            wheelScales = new Vector3[count];
            geometryChanged = new bool[count];
            sprungMass = new float[count];
            stationsX = new float[count];
            stationsZ = new float[count];
            // Repeats the counting walk, so c ends equal to count; e.g. an axle with both
            // colliders followed by one with only a right collider gives slots 0 and 1 to the
            // first axle and slot 2 to the second.
            int c = 0;
            for (int a = 0; a < axles.Length; a++)
            {
                RCCP_Axle axle = axles[a];
                if (axle.leftWheelCollider != null)
                {
                    wheels[c] = axle.leftWheelCollider;
                    wheelAxles[c++] = axle;
                }
                if (axle.rightWheelCollider != null)
                {
                    wheels[c] = axle.rightWheelCollider;
                    wheelAxles[c++] = axle;
                }
            }
            // Layers the wheels collide with.
            layerMask = 0;
            // Only the first wheel's layer is checked against the physics collision matrix across
            // all 32 layers.
            for (int i = 0; i < 32; i++)
            {
                if (!Physics.GetIgnoreLayerCollision(wheels[0].gameObject.layer, i))
                    layerMask |= 1 << i;
            }
            // Registration comes last, so the world only sees this solver once its slots and layer
            // mask are filled.
            RCCP_WheelSolverWorld.Register(this);
        }

        public override void OnDisable()
        {
            RCCP_WheelSolverWorld.Unregister(this);
            base.OnDisable();
        }

        // The solver world gathers and applies from its own fixed step.
        private void FixedUpdate()
        {
            // Every enabled solver forwards here, so StepFixed is called once per enabled vehicle
            // in each fixed step.
            RCCP_WheelSolverWorld.StepFixed();
        }

        internal void Bind(int firstWheel, NativeArray<RCCP_WheelSolverConstants> constants, NativeArray<RCCP_ContactSettings> contact, NativeArray<RCCP_SuspensionSettings> suspension, NativeArray<RCCP_TireParams> tires)
        {
            // Must be set before SolveSprungMass, which refreshes overrides at FirstWheel + w.
            FirstWheel = firstWheel;
            SolveSprungMass();
            derivedForStep = -1f;
            for (int w = 0; w < WheelCount; w++)
            {
                RCCP_WheelCollider wheel = wheels[w];
                // ABS and TCS fractions are reset to 1 only when a wheel first becomes
                // solver-driven, so rebinding keeps their current values.
                if (!wheel.solverDriven)
                {
                    wheel.absBrakeFraction = 1f;
                    wheel.tcsDriveFraction = 1f;
                }
                wheel.solverDriven = true;
                // Reading geometry here fills the cache, so the next Gather sees no movement and
                // skips a needless reconversion.
                ReadGeometry(w);
                ConvertWheel(w, constants, contact, suspension, tires);
            }
            // Scans for version-0 wheel data once per instance and stops at the first match.
            if (!warnedFallback)
            {
                for (int w = 0; w < WheelCount; w++)
                {
                    if (wheels[w].WheelDataVersion == 0)
                    {
                        Debug.LogWarning("[RCCP_WheelSolver] " + CarController.name + ": wheel data version 0, converted in memory (runtime fallback). Run Tools > ValvoLor Games > Realistic Car Controller Pro 2 > Vehicle Setup > Upgrade Wheel Data to save the data.", this);
                        warnedFallback = true;
                        break;
                    }
                }
            }
        }

        internal void Unbind()
        {
            // Clearing the previous sample stops the next bound Gather from comparing against a
            // stale pose and reporting a false teleport.
            FirstWheel = -1;
            hasPreviousSample = false;
            lastPosition = Vector3.zero;
            lastVelocity = Vector3.zero;
            TeleportDetectedLastStep = false;
            for (int w = 0; w < WheelCount; w++)
            {
                RCCP_WheelCollider wheel = wheels[w];
                // Destroyed colliders are skipped, so unbinding works after a wheel is gone.
                if (wheel == null)
                    continue;
                wheel.solverDriven = false;
            }
        }

        private bool ReadGeometry(int w)
        {
            Transform t = wheels[w].transform;
            t.GetLocalPositionAndRotation(out Vector3 position, out Quaternion rotation);
            Vector3 scale = t.lossyScale;
            // Position and rotation use exact equality, while scale tolerates a squared difference
            // of up to 1e-12, about 1e-6 in length.
            bool changed = !position.Equals(relativePositions[w]) || !rotation.Equals(relativeRotations[w]) || (scale - wheelScales[w]).sqrMagnitude > 1e-12f;
            if (changed)
            {
                // Cache only when reread; repeated callers in one solver fixed step must
                // not turn one movement into several derived-data rebuilds.
                relativePositions[w] = position;
                relativeRotations[w] = rotation;
                wheelScales[w] = scale;
            }
            return changed;
        }

        private float AntiRoll(int w, float travel)
        {
            // A wheel has a partner only when the previous or next slot belongs to the same axle,
            // because OnEnable fills slots left then right per axle. A lone wheel gets no
            // anti-roll, while paired wheels take their axle's value.
            if ((w == 0 || wheelAxles[w] != wheelAxles[w - 1]) && (w + 1 >= WheelCount || wheelAxles[w] != wheelAxles[w + 1]))
                return 0f;
            // Both wheels of a pair get a stiffness from the axle's antirollForce and this wheel's
            // travel; e.g. a lone slot between two paired axles returns 0.
            return RCCP_WheelConversion.AntiRollStiffness(wheelAxles[w].antirollForce, travel);
        }

        private void SolveSprungMass()
        {
            massForSprings = body.mass;
            centerForSprings = body.centerOfMass;
            inertiaForSprings = body.inertiaTensor;
            inertiaRotationForSprings = body.inertiaTensorRotation;
            for (int w = 0; w < WheelCount; w++)
            {
                RCCP_WheelCollider wheel = wheels[w];
                Transform t = wheel.transform;
                // ComputeConstants runs with an empty converted wheel and zero masses only to get
                // the hub's anchor in body space.
                Vector3 hub = RCCP_WheelSolverMath.ComputeConstants(body.transform.position, body.transform.rotation, t.position, t.rotation, wheel.EngineCenter, t.lossyScale.y, new RCCP_ConvertedWheel(), 0f, 0f).localAnchor;
                // Offsets are measured from the centre of mass; e.g. a hub x of 0.8 with a centre
                // x of 0.1 gives a station of 0.7.
                stationsX[w] = hub.x - centerForSprings.x;
                stationsZ[w] = hub.z - centerForSprings.z;
            }
            RCCP_SprungMass.Solve(stationsX, stationsZ, WheelCount, massForSprings, sprungMass);
            for (int w = 0; w < WheelCount; w++)
            {
                // Overrides are applied after the solve, so an override replaces one wheel's share
                // without redistributing the others.
                float overrideMass = wheels[w].EffectiveWheelData.sprungMassOverride;
                RCCP_WheelSolverWorld.RefreshSprungMassOverride(FirstWheel + w, overrideMass);
                sprungMass[w] = RCCP_WheelSolverMath.SprungMassOrOverride(sprungMass[w], overrideMass);
            }
            // Computed from the same stations and the body's inertia, and shared by every wheel's
            // suspension settings.
            angularMass = RCCP_Suspension.AngularEffectiveMass(inertiaForSprings, inertiaRotationForSprings, stationsX, stationsZ);
        }

        private void ConvertWheel(int w, NativeArray<RCCP_WheelSolverConstants> constants, NativeArray<RCCP_ContactSettings> contact, NativeArray<RCCP_SuspensionSettings> suspension, NativeArray<RCCP_TireParams> tires)
        {
            RCCP_WheelCollider wheel = wheels[w];
            Transform t = wheel.transform;
            float scale = t.lossyScale.y;
            RCCP_LegacyWheelData legacy = wheel.ReadLegacyData();
            RCCP_WheelData data = wheel.EffectiveWheelData;
            // Conversion combines the legacy fields and the current wheel data with this wheel's
            // sprung mass.
            RCCP_ConvertedWheel converted = RCCP_WheelConversion.Convert(in legacy, in data, sprungMass[w]);
            float antiRoll = AntiRoll(w, converted.contact.travel);
            converted.suspension.angularMass = angularMass;
            // The extra roll stiffness is twice the anti-roll value, so an unpaired wheel gets 0.
            converted.suspension.rollStiffnessExtra = 2f * antiRoll;
            int slot = FirstWheel + w;
            constants[slot] = RCCP_WheelSolverMath.ComputeConstants(body.transform.position, body.transform.rotation, t.position, t.rotation, wheel.EngineCenter, scale, in converted, sprungMass[w], antiRoll);
            contact[slot] = converted.contact;
            suspension[slot] = converted.suspension;
            tires[slot] = RCCP_Tire.Bake(in converted.tire);
            // Recording the revision marks these settings as current, so Gather won't convert
            // again until the wheel's revision changes.
            revisions[w] = wheel.settingsRevision;
            // Any conversion invalidates the derived suspension data for the whole vehicle.
            derivedForStep = -1f;
        }

        /// <summary>
        /// Writes this vehicle's inputs into the shared arrays at FirstWheel + w before the batched
        /// solve; h is the step, and g scales the static wheel load and the derived suspension
        /// data.
        /// </summary>
        internal void Gather(ref RCCP_WheelSolverSlot slot, float h, float g, NativeArray<RCCP_WheelSolverConstants> constants, NativeArray<RCCP_ContactSettings> contact, NativeArray<RCCP_SuspensionSettings> suspension, NativeArray<RCCP_TireParams> tires, NativeArray<RCCP_SuspensionDerived> derived, NativeArray<RCCP_WheelState> states, NativeArray<float> drive, NativeArray<float> brake, NativeArray<float> steer, NativeArray<float> muLongitudinal, NativeArray<float> muLateral, NativeArray<byte> live, NativeArray<RCCP_WheelAlignmentInput> alignment)
        {
            // A break in position/velocity continuity of the body counts as a teleport
            // and resets all wheels.
            TeleportDetectedLastStep = hasPreviousSample && RCCP_WheelSolverMath.IsTeleport(lastPosition, lastVelocity, body.position, body.linearVelocity, h);
            if (TeleportDetectedLastStep)
            {
                ResetAllWheels();
                TeleportResets++;
            }
            // The pose is stored even after a teleport, so the next step measures continuity from
            // the new location.
            lastPosition = body.position;
            lastVelocity = body.linearVelocity;
            hasPreviousSample = true;

            // Exact comparisons against the SolveSprungMass snapshot; a mass change also counts as
            // an inertia change.
            bool massChanged = body.mass != massForSprings;
            bool inertiaChanged = massChanged || !body.centerOfMass.Equals(centerForSprings) || !body.inertiaTensor.Equals(inertiaForSprings) || !body.inertiaTensorRotation.Equals(inertiaRotationForSprings);
            // Steer limiting needs the controller's inputs; if the controller or its inputs are
            // missing, limiting is off.
            bool steerLimit = CarController != null && CarController.Inputs != null && CarController.Inputs.steeringLimiter;
            Quaternion rotation = body.rotation;
            slot.position = body.position;
            slot.rotation = rotation;
            slot.deltaTime = h;
            slot.layerMask = layerMask;
            slot.body = new RCCP_BodyState
            {
                velocity = body.linearVelocity,
                angularVelocity = body.angularVelocity,
                centerOfMass = body.worldCenterOfMass,
                gravity = Physics.gravity,
                mass = body.mass,
                inertiaTensor = body.inertiaTensor,
                // Unity inertia is diagonal in the rotated inertia basis.
                inertiaRotation = rotation * body.inertiaTensorRotation,
                maxLinearVelocity = body.maxLinearVelocity,
                maxAngularVelocity = body.maxAngularVelocity
            };
            for (int w = 0; w < WheelCount; w++)
            {
                // Cleared first, so a flag never carries over from a previous step.
                geometryChanged[w] = false;
                // A settings change can alter the sprung-mass override; the world's return value
                // feeds into the inertia decision.
                if (revisions[w] != wheels[w].settingsRevision)
                    inertiaChanged |= RCCP_WheelSolverWorld.RefreshSprungMassOverride(FirstWheel + w, wheels[w].EffectiveWheelData.sprungMassOverride);
                geometryChanged[w] = ReadGeometry(w);
                inertiaChanged |= geometryChanged[w];
            }
            if (inertiaChanged)
            {
                // One solve covers every cause: body mass or inertia, moved wheels, or a changed
                // override.
                SolveSprungMass();
                derivedForStep = -1f;
            }
            for (int w = 0; w < WheelCount; w++)
            {
                int slot_ = FirstWheel + w;
                RCCP_WheelCollider wheel = wheels[w];
                // A full conversion is needed when mass, geometry or settings changed; it also
                // refreshes the contact settings held by the world.
                if (massChanged || geometryChanged[w] || revisions[w] != wheel.settingsRevision)
                {
                    ConvertWheel(w, constants, contact, suspension, tires);
                    RCCP_WheelSolverWorld.RefreshContactSettings(slot_);
                }
                else if (inertiaChanged)
                {
                    // Otherwise only the sprung and angular masses are patched in place, and the
                    // rest of the converted data is kept.
                    RCCP_WheelSolverConstants retained = constants[slot_];
                    retained.sprungMass = sprungMass[w];
                    constants[slot_] = retained;
                    RCCP_SuspensionSettings settings = suspension[slot_];
                    settings.sprungMass = sprungMass[w];
                    settings.angularMass = angularMass;
                    suspension[slot_] = settings;
                }
                if (geometryChanged[w])
                {
                    // A moved wheel restarts its suspension and contact state while the rest of
                    // its state is kept.
                    RCCP_WheelState state = states[slot_];
                    state.suspension = default;
                    state.contact = default;
                    states[slot_] = state;
                }
                RCCP_WheelSolverConstants current = constants[slot_];
                // Anti-roll is checked every step, so a changed axle antirollForce takes effect
                // without a full reconversion.
                float updatedAntiRoll = AntiRoll(w, current.travel);
                if (current.antiRoll != updatedAntiRoll)
                {
                    current.antiRoll = updatedAntiRoll;
                    constants[slot_] = current;
                    RCCP_SuspensionSettings settings = suspension[slot_];
                    settings.rollStiffnessExtra = 2f * updatedAntiRoll;
                    suspension[slot_] = settings;
                    derivedForStep = -1f;
                }
                // Drive, brake and steer come from the wheel's solver fields; steer is converted
                // to radians here.
                drive[slot_] = wheel.solverDrive;
                brake[slot_] = wheel.solverBrake;
                steer[slot_] = wheel.solverSteerDeg * Mathf.Deg2Rad;
                // Uses the grounded flag from the previous Apply, so limiting starts on the step
                // after the wheel lands.
                if (steerLimit && wheelAxles[w] != null && wheelAxles[w].isSteer && wheel.published.grounded)
                {
                    RCCP_WheelSolverConstants measured = constants[slot_];
                    // The point velocity is the body velocity plus angular velocity crossed with
                    // the offset from the world centre of mass, then split into rolling and
                    // lateral parts.
                    Vector3 contactPoint = slot.position + rotation * measured.localWheelPosition;
                    Vector3 velocity = slot.body.velocity + Vector3.Cross(slot.body.angularVelocity, contactPoint - slot.body.centerOfMass);
                    Vector3 rollingDirection = rotation * measured.localForward;
                    Vector3 lateralDirection = rotation * Vector3.Cross(measured.localAxis, measured.localForward);
                    float longitudinal = Vector3.Dot(velocity, rollingDirection);
                    float lateral = Vector3.Dot(velocity, lateralDirection);
                    steer[slot_] = RCCP_WheelSolverMath.LimitSteerToPeakSlip(steer[slot_], longitudinal, lateral, tires[slot_].lateral.peakSlip, RCCP_WheelSolverMath.SteerSlipLimitScale, CarController.Inputs.steeringLimiterMultiplier);
                    // The limited angle is written back in degrees before toe is added, so the
                    // wheel's stored steer excludes toe.
                    wheel.solverSteerDeg = steer[slot_] * Mathf.Rad2Deg;
                }
                // Toe alignment adds to the steer angle.
                alignment[slot_] = wheel.GetAlignmentInput();
                // Toe is added after limiting, so the slip limit doesn't clip the alignment.
                if (alignment[slot_].enabled)
                    steer[slot_] = RCCP_WheelAlignment.ToeSteer(steer[slot_], alignment[slot_].toeDeg, alignment[slot_].side);
                muLongitudinal[slot_] = wheel.solverMuLongitudinal;
                muLateral[slot_] = wheel.solverMuLateral;
                // A wheel is live only when it is flagged live and its component is active and
                // enabled.
                live[slot_] = wheel.solverLive && wheel.isActiveAndEnabled ? (byte)1 : (byte)0;
                if (wheel.solverResetRequested)
                {
                    // A requested reset clears the whole state, and clearing the flag makes it
                    // fire only once.
                    states[slot_] = default;
                    wheel.solverResetRequested = false;
                }
            }
            // Rebuilds when the step or gravity differs from the last build; the -1 sentinels
            // force a rebuild on first use and after a conversion.
            bool derivedChanged = h != derivedForStep || !(g == derivedForGravity);
            // Substeps start at the integrator minimum and rise to meet the most demanding wheel,
            // so one count serves the whole vehicle.
            int substeps = RCCP_WheelIntegrator.MinSubsteps;
            for (int w = 0; w < WheelCount; w++)
            {
                int slot_ = FirstWheel + w;
                if (derivedChanged)
                    derived[slot_] = RCCP_Suspension.Derive(suspension[slot_], h, g);
                RCCP_WheelSolverConstants measured = constants[slot_];
                RCCP_TireParams bakedTire = tires[slot_];
                // Each wheel's requirement depends on the step, its higher friction value, its
                // static load sprungMass * g, longitudinal slip stiffness, radius, inertia and
                // sigmaLongitudinal.
                int wheelSubsteps = RCCP_WheelIntegrator.ResolveSubsteps(h, Mathf.Max(muLongitudinal[slot_], muLateral[slot_]), sprungMass[w] * g, RCCP_Tire.SlipStiffness(in bakedTire.longitudinal), measured.radius, measured.inertia, bakedTire.sigmaLongitudinal);
                substeps = Mathf.Max(substeps, wheelSubsteps);
            }
            // Recorded after the loop, so every wheel was rebuilt against the same h and g.
            derivedForStep = h;
            derivedForGravity = g;
            slot.substeps = substeps;
        }

        /// <summary>
        /// Copies each wheel's solved results back onto the wheel component after the batched step;
        /// slot gives this vehicle's sample offsets into results.
        /// </summary>
        internal void Apply(in RCCP_WheelSolverSlot slot, NativeArray<RaycastHit> results, NativeArray<RaycastHit> fallbackResults)
        {
            for (int w = 0; w < WheelCount; w++)
            {
                int globalWheel = FirstWheel + w;
                RCCP_ContactResult contactResult = RCCP_WheelSolverWorld.GetContact(this, w);
                RCCP_WheelStepOutput output = RCCP_WheelSolverWorld.GetOutput(this, w);
                // Slip angles are published in degrees as atan of the stored lateral slip; e.g. a
                // lateral slip of 1 gives 45.
                RCCP_WheelState state = RCCP_WheelSolverWorld.GetState(this, w);
                RCCP_TireParams tire = RCCP_WheelSolverWorld.GetTire(globalWheel);
                RCCP_WheelSolverConstants constants = RCCP_WheelSolverWorld.GetConstants(globalWheel);
                RCCP_WheelStepInput input = RCCP_WheelSolverWorld.GetInput(globalWheel);
                // Axial force is clamped at zero for publishing, and normal load is further scaled
                // by the clamped cosTheta; compression01 is compression over travel, e.g. 0.05 /
                // 0.2 = 0.25, or 0 when travel is 0.
                float axialForce = RCCP_WheelSolverWorld.GetAxialForce(this, w);
                // The contact collider comes from the winning sample at firstSample + w *
                // samplesPerWheel + winningSample, e.g. 8 + 2 * 4 + 1 = 17, or from the fallback
                // hit at the global index when no sample won; it is null when the wheel isn't
                // grounded.
                wheels[w].published = new RCCP_WheelPublished
                {
                    grounded = contactResult.grounded,
                    wallContact = contactResult.wallContact,
                    bottomed = contactResult.bottomed,
                    hub = contactResult.hub,
                    hubLocal = wheels[w].transform.InverseTransformPoint(contactResult.hub),
                    contactPoint = contactResult.grounded ? contactResult.point : Vector3.zero,
                    contactNormal = contactResult.normal,
                    forwardDir = contactResult.longitudinal,
                    sidewaysDir = contactResult.lateral,
                    contactCollider = contactResult.grounded ? (contactResult.winningSample >= 0 ? results[slot.firstSample + w * slot.samplesPerWheel + contactResult.winningSample].collider : fallbackResults[globalWheel].collider) : null,
                    compression01 = constants.travel > 0f ? contactResult.compression / constants.travel : 0f,
                    suspensionForce = Mathf.Max(0f, axialForce),
                    normalLoad = Mathf.Max(0f, axialForce) * Mathf.Max(0f, contactResult.cosTheta),
                    omega = state.omega,
                    spinAngleDeg = state.spinAngle * Mathf.Rad2Deg,
                    slipRatio = state.slipRatio,
                    slipAngleDeg = Mathf.Atan(state.slipLateral) * Mathf.Rad2Deg,
                    normalizedSlip = output.normalizedSlip,
                    forwardSlipLegacy = RCCP_WheelSolverMath.LegacyForwardSlip(state.slipRatio, tire.longitudinal.peakSlip),
                    sidewaysSlipLegacy = RCCP_WheelSolverMath.LegacySidewaysSlip(state.slipLateral, tire.lateral.peakSlip),
                    longitudinalForce = output.longitudinalForce,
                    lateralForce = output.lateralForce,
                    appliedDrive = RCCP_WheelSolverWorld.GetDrive(globalWheel),
                    appliedBrake = RCCP_WheelSolverWorld.GetBrake(globalWheel),
                    hasAlignment = wheels[w].physicalAlignment,
                    alignmentRotationLocal = wheels[w].physicalAlignment ? Quaternion.Inverse(wheels[w].transform.rotation) * Quaternion.LookRotation(input.wheelForward, Vector3.Cross(input.wheelForward, input.wheelRight)) : Quaternion.identity,
                    effectiveSlipAngleDeg = Mathf.Atan(output.effectiveSlipLateral) * Mathf.Rad2Deg
                };
                // Publish the peak grip scaled by the surface friction and the lateral peak slip.
                float muLong = wheels[w].solverMuLongitudinal;
                // E.g. a lateral peak grip of 1.2 on a surface with muLat 0.8 publishes 0.96; the
                // peak slip is published unscaled.
                float muLat = wheels[w].solverMuLateral;
                wheels[w].publishedPeakGripLongitudinal = tire.longitudinal.peakGrip * muLong;
                wheels[w].publishedPeakGripLateral = tire.lateral.peakGrip * muLat;
                wheels[w].publishedPeakSlipLateral = tire.lateral.peakSlip;
            }
        }

        public void ResetAllWheels()
        {
            // Each wheel resets its own state; Gather also calls this when it detects a teleport.
            for (int w = 0; w < WheelCount; w++)
                wheels[w].ResetWheelState();
        }

        /// <summary>
        /// Resets dynamic state of all solver-driven wheels on a vehicle.
        /// </summary>
        public static void ResetWheels(RCCP_CarController car)
        {
            // Does nothing when the car or its solver is missing.
            if (car != null && car.WheelSolver != null)
                car.WheelSolver.ResetAllWheels();
        }
    }
}
