/*
 * Runs one batched wheel-physics step for every registered vehicle and applies the resulting
 * impulses. Vehicles join a shared list, and a dirty flag makes the next access rebuild one set of
 * persistent native arrays. In those arrays each vehicle owns a contiguous run of wheels and
 * contact samples, recorded in its slot. Step gathers inputs, builds spherecast commands in a job,
 * issues one batch, cleans the hits on the main thread, validates them in a job, adds ray
 * fallbacks and runs the solve job. It then pushes slot impulses into each Rigidbody, resolves
 * wall and ground-limit contacts with an iterative impulse loop, and hands the buffers back to
 * each vehicle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Gathers every registered wheel-solver vehicle, runs one SpherecastCommand batch for
    /// all contact samples, then solves suspension, tire and integration per vehicle and
    /// applies the resulting impulses.
    /// </summary>
[MovedFrom(true, "", null, null)]
    public static class RCCP_WheelSolverWorld
    {
        /// <summary>
        /// Minimum number of commands per job for SpherecastCommand.ScheduleBatch; the batch is
        /// asked for one hit per command.
        /// </summary>
        const int SweepsPerJob = 32;
        /// <summary>
        /// Size of the managed hit and overlap buffers and the maxHits of the single-command
        /// queries in FirstExternalHit; a result buffer with this many filled entries is treated as
        /// full.
        /// </summary>
        const int OwnHitCapacity = 256;
        /// <summary>
        /// Thickness floor in metres: the box-cast depth, the minimum radius and half-width, the
        /// margin above the step bound, and the gap below which a ground limit is always kept.
        /// </summary>
        const float ObstacleSkin = 0.005f;

        /// <summary>
        /// One constraint row for SolveObstacles, holding an anchor point, a normal, a target
        /// relative normal speed and the pair's summed inverse effective mass along that normal.
        /// impulse accumulates across solver passes. A zero inverseMass marks an empty row, which
        /// is how callers reject a candidate. wall is set only on box-cast contacts; ground limits
        /// leave it false.
        /// </summary>
        struct ObstacleContact
        {
            public int wheel;
            public Rigidbody obstacle;
            public Vector3 point, normal;
            public float minSpeed, inverseMass, impulse;
            public bool wall;
        }

        // Overlaps are allocation-free below the engine's 256-collider buffer; a full buffer
        // retains the first batch rather than allocating a different result array.
        static readonly RaycastHit[] obstacleHits = new RaycastHit[OwnHitCapacity];
        /// <summary>
        /// Scratch buffer for FindRayFallbacks. Entries are nulled after reading, so the buffer
        /// keeps no collider references between calls.
        /// </summary>
        static readonly Collider[] centreOverlaps = new Collider[OwnHitCapacity];
        /// <summary>
        /// Rows for one vehicle's obstacle solve. Each live wheel writes at most three rows, one
        /// ground limit plus the best hit in each cast direction, so eight live wheels fill all 24.
        /// </summary>
        static readonly ObstacleContact[] obstacleContacts = new ObstacleContact[24];
        /// <summary>
        /// List order defines each vehicle's slot index and the order of the wheel and sample
        /// ranges that Rebuild assigns.
        /// </summary>
        static readonly List<RCCP_WheelSolver> vehicles = new List<RCCP_WheelSolver>();
        /// <summary>
        /// Scratch list for Step. Vehicles with a destroyed wheel are collected here first because
        /// Unregister removes them from vehicles.
        /// </summary>
        static readonly List<RCCP_WheelSolver> rebuildVehicles = new List<RCCP_WheelSolver>();
        /// <summary>
        /// Set by Register and Unregister. EnsureBuilt rebuilds every array before the next read
        /// while it is set.
        /// </summary>
        static bool dirty;

        /// <summary>
        /// One entry per vehicle, at the same index as vehicles. Each holds the vehicle's wheel and
        /// sample ranges, the body data written by Gather, and the impulses written by SolveJob.
        /// </summary>
        static NativeArray<RCCP_WheelSolverSlot> slots;
        /// <summary>
        /// This and the following per-wheel arrays are indexed by world wheel index, which is
        /// slot.firstWheel plus the vehicle-local wheel.
        /// </summary>
        static NativeArray<RCCP_WheelSolverConstants> constants;
        static NativeArray<RCCP_ContactSettings> contactSettings;
        static NativeArray<RCCP_WheelSettingsCache> settingsCache;
        static NativeArray<RCCP_SuspensionSettings> suspension;
        static NativeArray<RCCP_SuspensionDerived> derived;
        static NativeArray<RCCP_TireParams> tires;
        /// <summary>
        /// The only array whose contents survive Rebuild; see the copy in Rebuild.
        /// </summary>
        static NativeArray<RCCP_WheelState> states;
        static NativeArray<RCCP_ContactFrame> frames;
        static NativeArray<RCCP_ContactResult> contacts;
        static NativeArray<float> axial;
        static NativeArray<float> drive, brake, steer;
        static NativeArray<RCCP_WheelAlignmentInput> alignment;
        static NativeArray<float> muLongitudinal, muLateral;
        /// <summary>
        /// Zero marks a wheel that validation, fallback, solve and obstacle passes skip.
        /// </summary>
        static NativeArray<byte> live;
        static NativeArray<RCCP_WheelStepInput> inputs;
        static NativeArray<RCCP_WheelStepOutput> outputs;
        /// <summary>
        /// This and the next two arrays are parallel per-sample arrays, indexed by slot.firstSample
        /// + localWheel * samplesPerWheel + sample.
        /// </summary>
        static NativeArray<RCCP_ContactSample> samples;
        static NativeArray<SpherecastCommand> commands;
        static NativeArray<RaycastHit> results;
        /// <summary>
        /// One-command buffers reused by FirstExternalHit for its spherecast and ray requeries;
        /// both write into ownHitResults.
        /// </summary>
        static NativeArray<SpherecastCommand> ownHitCommand;
        static NativeArray<RaycastCommand> fallbackCommand;
        static NativeArray<RaycastHit> ownHitResults, fallbackResults;
        /// <summary>
        /// Per-wheel ray fallback written by FindRayFallbacks. It is reset each step and read by
        /// SolveJob and GroundLimit.
        /// </summary>
        static NativeArray<RCCP_FallbackHit> fallbackHits;
        static NativeArray<RCCP_SampleHit> hits;
        static NativeArray<RCCP_ValidatedSample> validatedSamples;
        static NativeArray<byte> hasValidSamples;
        /// <summary>
        /// Three flags: [0] prepare, [1] solve, [2] validate. Each job writes 1 when it ran as
        /// Burst code and 0 when it ran managed.
        /// </summary>
        static NativeArray<int> executionMarks;
        /// <summary>
        /// NaN compares unequal to every time, so the first StepFixed after a reset always steps.
        /// </summary>
        static double lastFixedTime = double.NaN;

        public static int Count => vehicles.Count;
        /// <summary>
        /// Stopwatch ticks spent in gather plus PrepareJob during the last non-empty step.
        /// </summary>
        public static long LastPrepareTicks { get; private set; }
        /// <summary>
        /// Ticks from the end of preparation through the sweep batch, hit cleanup, validation and
        /// ray fallbacks.
        /// </summary>
        public static long LastSweepTicks { get; private set; }
        /// <summary>
        /// Ticks spent in SolveJob.
        /// </summary>
        public static long LastSolveTicks { get; private set; }
        /// <summary>Whether the most recent wheel-bearing step ran prepare, validation and
        /// solve as Burst-compiled code. An empty step updates neither this flag nor
        /// <see cref="LastStepRanManaged"/>.</summary>
        public static bool LastStepRanBurst { get; private set; }
        /// <summary>
        /// Counterpart of LastStepRanBurst: it is true only when all three marks are zero, so a
        /// mixed run leaves both flags false.
        /// </summary>
        public static bool LastStepRanManaged { get; private set; }
        /// <summary>
        /// Counts only steps that had at least one vehicle.
        /// </summary>
        public static int StepCount { get; private set; }
        public static double LastStepMilliseconds { get; private set; }
        /// <summary>
        /// Stage times in milliseconds: [0] prepare, [1] sweep and validation, [2] solve, [3]
        /// impulses, obstacles and Apply.
        /// </summary>
        public static double[] LastStageMilliseconds { get; } = new double[4];

        /// <summary>Current native storage for all registered wheel-solver vehicles.</summary>
        public static long AllocatedNativeBytes
        {
            get
            {
                // Arrays that were never created or were freed count as zero, so the total is 0
                // after DisposeAll.
                return Bytes(slots) + Bytes(constants) + Bytes(contactSettings) +
                    Bytes(settingsCache) + Bytes(suspension) + Bytes(derived) +
                    Bytes(tires) + Bytes(states) + Bytes(frames) + Bytes(contacts) +
                    Bytes(axial) + Bytes(drive) + Bytes(brake) + Bytes(steer) +
                    Bytes(alignment) + Bytes(muLongitudinal) + Bytes(muLateral) +
                    Bytes(live) + Bytes(inputs) + Bytes(outputs) + Bytes(samples) +
                    Bytes(commands) + Bytes(results) + Bytes(hits) + Bytes(validatedSamples) +
                    Bytes(hasValidSamples) + Bytes(executionMarks) + Bytes(ownHitCommand) +
                    Bytes(ownHitResults) + Bytes(fallbackCommand) + Bytes(fallbackResults) +
                    Bytes(fallbackHits);
            }
        }

        static long Bytes<T>(NativeArray<T> array) where T : struct
        {
            // The length is widened to long before multiplying, so a large array cannot overflow
            // int arithmetic.
            return array.IsCreated ? (long)array.Length * UnsafeUtility.SizeOf<T>() : 0L;
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads in each play session, so the
        /// statics start empty even when they persist between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Clear();
            StepCount = 0;
            LastStepMilliseconds = 0.0;
            Array.Clear(LastStageMilliseconds, 0, LastStageMilliseconds.Length);
            LastStepRanManaged = LastStepRanBurst = false;
            // Removing before adding keeps exactly one quitting handler however many times this
            // runs.
            Application.quitting -= OnQuitting;
            Application.quitting += OnQuitting;
        }

        static void OnQuitting()
        {
            // Frees every native array and unbinds all vehicles when the application exits.
            Clear();
        }

        public static void Register(RCCP_WheelSolver vehicle)
        {
            // Duplicates are ignored. The rebuild runs at once, so the vehicle is bound and its
            // FirstWheel is valid on return.
            if (vehicles.Contains(vehicle)) return;
            vehicles.Add(vehicle);
            dirty = true;
            EnsureBuilt();
        }

        public static void Unregister(RCCP_WheelSolver vehicle)
        {
            // An unregistered vehicle is a no-op. Otherwise the rebuild is deferred to the next
            // EnsureBuilt, except when the last vehicle leaves and all arrays are freed
            // immediately.
            if (!vehicles.Remove(vehicle)) return;
            vehicle.Unbind();
            dirty = true;
            if (vehicles.Count == 0) DisposeAll();
        }

        public static void Clear()
        {
            // Vehicles whose objects were destroyed compare equal to null and are skipped rather
            // than unbound.
            for (int i = 0; i < vehicles.Count; i++)
                if (vehicles[i] != null) vehicles[i].Unbind();
            vehicles.Clear();
            DisposeAll();
            dirty = false;
            lastFixedTime = double.NaN;
        }

        public static RCCP_WheelState GetState(RCCP_WheelSolver v, int wheel)
        {
            // wheel is the vehicle-local index, offset by the FirstWheel assigned at the last
            // Bind. The rebuild runs first so that offset matches the arrays.
            EnsureBuilt();
            return states[v.FirstWheel + wheel];
        }

        public static void SetState(RCCP_WheelSolver v, int wheel, RCCP_WheelState state)
        {
            EnsureBuilt();
            // The written state is kept across later rebuilds by the copy in Rebuild.
            states[v.FirstWheel + wheel] = state;
        }

        public static RCCP_ContactResult GetContact(RCCP_WheelSolver v, int wheel)
        {
            EnsureBuilt();
            return contacts[v.FirstWheel + wheel];
        }

        public static RCCP_WheelStepOutput GetOutput(RCCP_WheelSolver v, int wheel)
        {
            EnsureBuilt();
            return outputs[v.FirstWheel + wheel];
        }

        public static float GetAxialForce(RCCP_WheelSolver v, int wheel)
        {
            EnsureBuilt();
            return axial[v.FirstWheel + wheel];
        }

        /// <summary>
        /// These internal accessors take a world wheel index directly rather than a vehicle and
        /// local wheel.
        /// </summary>
        internal static RCCP_SuspensionSettings GetSuspension(int worldWheel)
        {
            EnsureBuilt();
            return suspension[worldWheel];
        }

        internal static RCCP_WheelSolverConstants GetConstants(int worldWheel)
        {
            EnsureBuilt();
            return constants[worldWheel];
        }

        internal static RCCP_TireParams GetTire(int worldWheel)
        {
            EnsureBuilt();
            return tires[worldWheel];
        }

        internal static bool RefreshSprungMassOverride(int worldWheel, float value)
        {
            // The NativeArray indexer returns a copy of the struct, so the cache is read, modified
            // and written back. The result reports whether the override changed anything. No
            // rebuild happens here, so the arrays must already be built.
            var cache = settingsCache[worldWheel];
            bool changed = cache.RefreshSprungMassOverride(value);
            settingsCache[worldWheel] = cache;
            return changed;
        }
        internal static void RefreshContactSettings(int worldWheel)
        {
            // Recomputes the cached values derived from this wheel's contact settings. Rebuild
            // calls it for every wheel after Bind has filled contactSettings.
            var cache = settingsCache[worldWheel];
            var settings = contactSettings[worldWheel];
            cache.RefreshContact(in settings);
            settingsCache[worldWheel] = cache;
        }
        /// <summary>
        /// These read the current arrays without a rebuild check.
        /// </summary>
        internal static float GetDrive(int worldWheel) { return drive[worldWheel]; }
        internal static float GetBrake(int worldWheel) { return brake[worldWheel]; }
        internal static RCCP_WheelStepInput GetInput(int worldWheel) { return inputs[worldWheel]; }

        /// <summary>Runs one step of the fixed-rate solver on <paramref name="h"/> seconds.</summary>
        public static void Step(float h)
        {
            // Vehicles with a destroyed wheel are collected, removed, and only then have OnEnable
            // called. Doing this in separate passes keeps the vehicles list from changing while it
            // is scanned.
            rebuildVehicles.Clear();
            for (int i = 0; i < vehicles.Count; ++i)
            {
                if (vehicles[i].HasDestroyedWheel)
                {
                    rebuildVehicles.Add(vehicles[i]);
                }
            }
            for (int i = 0; i < rebuildVehicles.Count; ++i)
            {
                Unregister(rebuildVehicles[i]);
            }
            for (int i = 0; i < rebuildVehicles.Count; ++i)
            {
                rebuildVehicles[i].OnEnable();
            }
            rebuildVehicles.Clear();
            // An empty world returns before any timing, so StepCount and the Burst and managed
            // flags keep their previous values.
            if (vehicles.Count == 0) return;
            // Runs after the removals above, so slot indices match the vehicles list for the rest
            // of the step.
            EnsureBuilt();
            long stepStart = System.Diagnostics.Stopwatch.GetTimestamp();
            // Gather receives the gravity magnitude, while SolveJob receives the full vector to
            // project onto each wheel axis.
            var gravityVector = Physics.gravity;
            float gravity = gravityVector.magnitude;

            for (int v = 0; v < vehicles.Count; v++)
            {
                // The slot is a struct copy. Gather fills it by ref and it is written back,
                // together with the vehicle's per-wheel inputs.
                var slot = slots[v];
                vehicles[v].Gather(ref slot, h, gravity, constants, contactSettings, suspension, tires, derived,
                    states, drive, brake, steer, muLongitudinal, muLateral, live, alignment);
                slots[v] = slot;
            }

            // Run executes the job synchronously on the calling thread, so the commands exist
            // before the batch below.
            new PrepareJob
            {
                slots = slots, constants = constants, settings = contactSettings, frames = frames,
                samples = samples, commands = commands, steer = steer, marks = executionMarks
            }.Run();
            long afterPrepare = System.Diagnostics.Stopwatch.GetTimestamp();

            // One batch covers every sample of every vehicle. Complete blocks until results holds
            // one hit per command.
            SpherecastCommand.ScheduleBatch(commands, results, SweepsPerJob, 1).Complete();
            // Runs on the main thread because it needs managed Collider and Rigidbody access. It
            // must finish before ValidateContactsJob copies results.
            ValidateSweepHits(true);
            new ValidateContactsJob
            {
                slots = slots, settings = contactSettings, settingsCache = settingsCache,
                frames = frames, samples = samples, results = results, hits = hits,
                validatedSamples = validatedSamples, hasValidSamples = hasValidSamples,
                live = live, marks = executionMarks
            }.Run();
            // Must follow validation because it reads hasValidSamples, hits and validatedSamples
            // to decide which wheels need a ray.
            FindRayFallbacks();
            long afterSweep = System.Diagnostics.Stopwatch.GetTimestamp();

            new SolveJob
            {
                slots = slots, constants = constants, settings = contactSettings,
                suspension = suspension, derived = derived, tires = tires, frames = frames,
                settingsCache = settingsCache, validatedSamples = validatedSamples,
                fallbackHits = fallbackHits, drive = drive, brake = brake, hits = hits,
                states = states, contacts = contacts, axial = axial, inputs = inputs,
                outputs = outputs, gravity = gravityVector, marks = executionMarks,
                muLongitudinal = muLongitudinal, muLateral = muLateral, live = live,
                steer = steer, alignment = alignment
            }.Run();
            long afterSolve = System.Diagnostics.Stopwatch.GetTimestamp();
            // All three jobs have finished by this point, so each mark holds its job's result for
            // this step.
            LastStepRanBurst = executionMarks[0] == 1 && executionMarks[1] == 1 && executionMarks[2] == 1;
            LastStepRanManaged = executionMarks[0] == 0 && executionMarks[1] == 0 && executionMarks[2] == 0;
            StepCount++;

            // Wheel impulses are queued before SolveObstacles, whose velocity prediction reads the
            // body's accumulated force and torque.
            for (int v = 0; v < vehicles.Count; v++)
            {
                Rigidbody body = vehicles[v].Body;
                body.AddForce(slots[v].linearImpulse, ForceMode.Impulse);
                body.AddTorque(slots[v].angularImpulse, ForceMode.Impulse);
            }

            for (int v = 0; v < vehicles.Count; v++)
            {
                var slot = slots[v];
                SolveObstacles(in slot, vehicles[v].Body);
            }

            for (int v = 0; v < vehicles.Count; v++)
            {
                var slot = slots[v];
                // Apply receives the raw sweep results and fallback results so each vehicle can
                // read back the colliders behind its contacts.
                vehicles[v].Apply(in slot, results, fallbackResults);
            }

            LastPrepareTicks = afterPrepare - stepStart;
            LastSweepTicks = afterSweep - afterPrepare;
            LastSolveTicks = afterSolve - afterSweep;
            long stepEnd = System.Diagnostics.Stopwatch.GetTimestamp();
            // Stopwatch ticks are converted to milliseconds through Stopwatch.Frequency; the last
            // stage runs from the end of the solve to the end of Apply.
            LastStepMilliseconds = (stepEnd - stepStart) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            LastStageMilliseconds[0] = (afterPrepare - stepStart) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            LastStageMilliseconds[1] = (afterSweep - afterPrepare) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            LastStageMilliseconds[2] = (afterSolve - afterSweep) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            LastStageMilliseconds[3] = (stepEnd - afterSolve) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        }

        static void SolveObstacles(in RCCP_WheelSolverSlot slot, Rigidbody body)
        {
            // Kinematic or non-colliding bodies get no obstacle response. A non-positive step is
            // rejected because later speeds divide by dt.
            if (body.isKinematic || !body.detectCollisions || slot.deltaTime <= 0.0f)
                return;

            float dt = slot.deltaTime;
            int length = 0;
            // Predict the velocities after the force and torque already scheduled this step.
            Vector3 angularVelocity = body.angularVelocity
                + ObstacleAngularChange(body,
                    body.GetAccumulatedTorque(dt) * dt);
            Vector3 velocity = body.linearVelocity +
                ObstacleScheduledLinearChange(body, dt);
            // Contact arms for the predicted angular velocity are measured from this world-space
            // centre of mass.
            var centre = body.worldCenterOfMass;

            for (int i = 0; i < slot.wheelCount; i++)
            {
                int wheel = slot.firstWheel + i;
                if (live[wheel] == 0) continue;

                // Adds a row when the spring has run out of travel against the ground; an empty
                // result has zero inverse mass.
                var limit = GroundLimit(in slot, i, wheel, body, velocity,
                    angularVelocity, centre);
                if (limit.inverseMass > 0.0f) obstacleContacts[length++] = limit;

                var frame = frames[wheel];
                var ctx = contactSettings[wheel];
                var hub = contacts[wheel].hub;
                // The radius and half-width are floored at ObstacleSkin so the box cast never gets
                // a zero extent.
                float radius = Mathf.Max(ctx.radius, ObstacleSkin);
                float halfWidth = Mathf.Max(ctx.contactPatchWidth * 0.5f, ObstacleSkin);
                // Park the low rim at the highest legal step.
                float lowBound = Mathf.Clamp(ctx.maxStepHeight, 0.0f, 0.9f * radius) -
                    radius + ObstacleSkin;
                // Example: radius 0.35 and maxStepHeight 0.1 give lowBound = 0.1 - 0.35 + 0.005 =
                // -0.245 and halfHeight = 0.2975. The box then spans from 0.245 below the hub to
                // the top of the wheel, so anything below the legal step height is not cast
                // against.
                float halfHeight = (radius - lowBound) * 0.5f;
                var start = hub + frame.axis * (lowBound + halfHeight);
                // The box is a thin slab as wide as the contact patch and as tall as the range
                // above the low bound. LookRotation puts its depth along forward and its height
                // along the wheel axis.
                var half = new Vector3(halfWidth, halfHeight, ObstacleSkin);
                var orientation = Quaternion.LookRotation(frame.forward, frame.axis);
                var nearRim = velocity + Vector3.Cross(angularVelocity, hub - centre);
                // Distance covers the radius, this step's travel of the hub and rim, and a
                // look-ahead of at least 0.15. Example: radius 0.35, hub speed 10 m/s, no spin and
                // dt 0.02 give motion 0.2 and distance 0.35 + 0.2 + 0.175 = 0.725.
                float motion = (nearRim.magnitude + angularVelocity.magnitude * radius) * dt;
                float distance = radius + motion + Mathf.Max(0.15f, radius * 0.5f);

                // d takes the values -1 and 1, casting behind and ahead of the wheel; each
                // direction contributes at most one row.
                for (int d = -1; d <= 1; d += 2)
                {
                    var direction = d * frame.forward;
                    int hitCount = Physics.BoxCastNonAlloc(start, half, direction,
                        obstacleHits, orientation, distance, slot.layerMask,
                        QueryTriggerInteraction.Ignore);
                    var best = new ObstacleContact();
                    float bestScore = float.PositiveInfinity;
                    for (int h = 0; h < hitCount; h++)
                    {
                        var hit = obstacleHits[h];
                        var collider = hit.collider;
                        var normal = hit.normal;
                        float cosWall = settingsCache[wheel].cosWall;
                        // Hits that start inside the box (distance 0), null colliders and faces
                        // that do not block the cast are skipped.
                        if (collider == null || hit.distance <= 0.0f ||
                            !IsBlockingObstacleFace(normal, frame.axis, direction, cosWall)) continue;
                        var obstacle = collider.attachedRigidbody;
                        // The vehicle's own body and any Rigidbody parented under it are never
                        // obstacles.
                        if (obstacle == body || (obstacle != null &&
                            obstacle.transform.IsChildOf(body.transform))) continue;

                        Vector3 radial = ObstacleRadial(in frame, normal, halfWidth, out var shoulder);
                        // point is the rim point facing the obstacle at the patch shoulder, and
                        // anchor is that point projected onto the hit face's plane.
                        Vector3 point = hub + shoulder - radius * radial;
                        Vector3 anchor = point - normal * Vector3.Dot(point - hit.point, normal);

                        float contactTravel = 0.02f;
                        MeshCollider mesh = collider as MeshCollider;
                        // A convex MeshCollider is handled like a primitive; only concave meshes
                        // take the extra face checks below.
                        if (mesh != null && mesh.convex) mesh = null;
                        // A short ray back along the normal, starting 0.02 in front of the anchor,
                        // confirms that a face actually lies at the anchor.
                        bool confirmed = collider.Raycast(new Ray(
                            anchor + normal * contactTravel, -normal),
                            out var exact, 2.0f * contactTravel);
                        // For a concave mesh the face found by the ray must itself block. Its
                        // exact normal then replaces the cast normal, and the point and anchor are
                        // recomputed from it.
                        if (confirmed && mesh != null)
                        {
                            confirmed = IsBlockingObstacleFace(exact.normal, frame.axis,
                                direction, cosWall);
                            if (confirmed)
                            {
                                normal = exact.normal;
                                radial = ObstacleRadial(in frame, normal, halfWidth, out shoulder);
                                point = hub + shoulder - radius * radial;
                                anchor = point - normal * Vector3.Dot(point - exact.point, normal);
                            }
                        }

                        // An unconfirmed hit is treated as an edge or vertex. A ray drops along
                        // the axis from hub height, just inside the hit, to find how high the
                        // obstacle's top stands.
                        if (!confirmed)
                        {
                            Vector3 vertexPoint = hit.point - normal * contactTravel;
                            Vector3 vertexOrigin = vertexPoint + frame.axis *
                                (Vector3.Dot(hub - vertexPoint, frame.axis) + contactTravel);
                            if (collider.Raycast(new Ray(vertexOrigin, -frame.axis),
                                out var elevated, radius + contactTravel))
                            {
                                float supportHeight = Vector3.Dot(elevated.point - hub, frame.axis);
                                // A top at or below the low bound is a step the wheel may climb,
                                // so this hit gets no wall row.
                                if (supportHeight <= lowBound) continue;

                                var visibleVertex = hit.point;
                                bool vertexConfirmed = false;
                                // On a concave mesh the riser must be confirmed by a horizontal
                                // probe, and the confirmed face supplies the normal and anchor. If
                                // it cannot be confirmed the hit is dropped.
                                if (mesh != null)
                                {
                                    if (!TryConfirmMeshRiser(mesh, hit.point, hub,
                                        frame.axis, direction, lowBound, supportHeight, cosWall,
                                        out var riser)) continue;
                                    normal = riser.normal;
                                    visibleVertex = riser.point;
                                    vertexConfirmed = true;
                                    radial = ObstacleRadial(in frame, normal,
                                        halfWidth, out shoulder);
                                }

                                // The rim touches the step top where a circle of this radius
                                // reaches supportHeight. Example: radius 0.35 and supportHeight
                                // -0.21 give a horizontal offset of sqrt(0.1225 - 0.0441) = 0.28.
                                float vertical = Mathf.Sqrt(Mathf.Max(
                                    0.0f, radius * radius - supportHeight * supportHeight));
                                var horizontal = Vector3.ProjectOnPlane(
                                    radial, frame.axis).normalized;
                                point = hub + shoulder + supportHeight * frame.axis -
                                    vertical * horizontal;
                                anchor = vertexConfirmed ? visibleVertex :
                                    point - normal * Vector3.Dot(point - visibleVertex, normal);
                            }
                            else if (mesh != null)
                            {
                                // With no top found on a concave mesh, a short ray along the cast
                                // direction must hit a blocking face, which then supplies the
                                // normal and anchor.
                                if (!mesh.Raycast(new Ray(hit.point - direction * contactTravel,
                                        direction), out var face, 2.0f * contactTravel) ||
                                    !IsBlockingObstacleFace(face.normal, frame.axis,
                                        direction, cosWall)) continue;
                                normal = face.normal;
                                radial = ObstacleRadial(in frame, normal, halfWidth, out shoulder);
                                point = hub + shoulder - radius * radial;
                                anchor = face.point;
                            }
                            else anchor = hit.point;
                        }

                        // Signed separation of the rim point from the anchor along the normal. A
                        // negative value means the rim is already past the face.
                        float impact = Vector3.Dot(point - anchor, normal);
                        float allowance = Mathf.Clamp(collider.contactOffset, ObstacleSkin, 0.01f);
                        // Penetration is pushed out at 20 percent per step, capped at 0.25 m/s. An
                        // open gap beyond the contact allowance permits closing at up to gap/dt.
                        // Example: impact 0.05, allowance 0.01 and dt 0.02 give minSpeed -2;
                        // impact -0.01 gives min(0.25, 0.1) = 0.1.
                        float minSpeed = impact < 0.0f ? Mathf.Min(0.25f, -impact * 0.2f / dt) :
                            -Mathf.Max(0.0f, impact - allowance) / dt;
                        // Relative normal velocity minus the target speed. The lowest score is the
                        // most violated contact, and only it is kept for this direction.
                        float score = Vector3.Dot(velocity + Vector3.Cross(angularVelocity,
                            anchor - centre) - ObstaclePointSpeed(obstacle, anchor, dt), normal) -
                            minSpeed;
                        if (score >= bestScore) continue;

                        float pairInverseMass = ObstacleInverseMass(body, anchor, normal) +
                            ObstacleInverseMass(obstacle, anchor, normal);
                        // The negated comparison also rejects a NaN inverse mass.
                        if (!(pairInverseMass > 0.0f)) continue;
                        bestScore = score;
                        best = new ObstacleContact { wheel = wheel, obstacle = obstacle,
                            point = anchor, normal = normal, minSpeed = minSpeed,
                            inverseMass = pairInverseMass, wall = true };
                    }

                    if (best.inverseMass > 0.0f) obstacleContacts[length++] = best;
                }
            }

            // Iterate the accumulated-impulse solve so contacts sharing a corner can settle
            // together rather than through a sequential clamp chain.
            for (int pass = 0; pass < 8 && length > 0; pass++)
            {
                // Each row's accumulated impulse is clamped to stay non-negative, and only the
                // change is applied. The predicted velocities are updated in place, so later rows
                // and passes see earlier corrections.
                for (int i = 0; i < length; i++)
                {
                    ref var contact = ref obstacleContacts[i];
                    var radial = contact.point - centre;
                    var pointVelocity = velocity + Vector3.Cross(angularVelocity, radial) -
                        ObstaclePointSpeed(contact.obstacle, contact.point, dt);
                    float next = Mathf.Max(0.0f, contact.impulse + (contact.minSpeed -
                        Vector3.Dot(pointVelocity, contact.normal)) / contact.inverseMass);
                    float incremental = next - contact.impulse;
                    // Changes below 1e-5 are skipped, so converged rows push nothing further.
                    if (Mathf.Abs(incremental) < 0.00001f) continue;

                    contact.impulse = next;
                    var impulse = contact.normal * incremental;
                    body.AddForceAtPosition(impulse, contact.point, ForceMode.Impulse);
                    velocity += ObstacleLinearChange(body, impulse);
                    angularVelocity += ObstacleAngularChange(body, Vector3.Cross(radial, impulse));
                    // A dynamic obstacle receives the equal and opposite impulse at the same
                    // point. A kinematic one or static geometry receives none.
                    if (contact.obstacle != null && !contact.obstacle.isKinematic)
                        contact.obstacle.AddForceAtPosition(-impulse, contact.point,
                            ForceMode.Impulse);
                }
            }

            // Propagate the impulse that actually resolved the geometry.
            for (int i = 0; i < length; i++)
            {
                var contact = obstacleContacts[i];
                // Only box-cast rows that ended with a positive impulse flag wallContact on the
                // wheel's contact result.
                if (contact.wall && contact.impulse > 0.0f)
                {
                    var contacted = contacts[contact.wheel];
                    contacted.wallContact = true;
                    contacts[contact.wheel] = contacted;
                }
                // Rows are cleared so the next vehicle's solve starts without stale impulses or
                // obstacle references.
                obstacleContacts[i] = default;
            }
        }

        // The facing-side shoulder identifies the radial wall.
        static Vector3 ObstacleRadial(in RCCP_ContactFrame frame, Vector3 normal,
            float width, out Vector3 shoulder)
        {
            // Removing the side component of the normal gives a radial direction in the wheel
            // plane. The shoulder moves the contact to the patch edge on the side facing the
            // obstacle, or stays centred when the side component is under 1e-3.
            float outboard = Vector3.Dot(normal, frame.side);
            shoulder = frame.side * (Mathf.Abs(outboard) > 1.0e-3f ?
                -Mathf.Sign(outboard) * width : 0.0f);
            return (normal - frame.side * outboard).normalized;
        }

        static bool IsBlockingObstacleFace(Vector3 normal, Vector3 axis, Vector3 direction, float cosWall)
        {
            // A face blocks when its normal opposes the cast direction and is closer to
            // perpendicular to the wheel axis than cosWall allows. Example: with cosWall 0.5, a
            // normal within 60 degrees of the axis reads as ground rather than wall.
            return Vector3.Dot(normal, direction) < -1e-3f &&
                Mathf.Abs(Vector3.Dot(normal, axis)) < cosWall;
        }

        static bool TryConfirmMeshRiser(MeshCollider mesh, Vector3 sweepPoint, Vector3 hub,
            Vector3 axis, Vector3 direction,
            float lower, float height, float cosWall, out RaycastHit face)
        {
            // Probes start 0.04 behind the sweep point and run 0.08 along the direction. The first
            // probe sits just above the lower bound and the second at mid-span, tried only when
            // the span exceeds 0.01. Example: lower -0.245 and height -0.1 probe at -0.24, then
            // -0.1725.
            float span = height - lower;
            var start = sweepPoint - direction * 0.04f;
            float startHeight = Vector3.Dot(start - hub, axis);
            if (Probe(lower + Mathf.Min(ObstacleSkin, span * 0.5f), out face)) return true;
            return span > 0.01f && Probe(lower + span * 0.5f, out face);

            bool Probe(float sampleHeight, out RaycastHit hit)
            {
                // The origin is slid along the axis so the probe sits at sampleHeight measured
                // from the hub.
                var origin = start + axis * (sampleHeight - startHeight);
                return mesh.Raycast(new Ray(origin, direction), out hit, 0.08f) &&
                    IsBlockingObstacleFace(hit.normal, axis, direction, cosWall);
            }
        }

        static RCCP_WheelSolverWorld.ObstacleContact GroundLimit(in RCCP_WheelSolverSlot slot, int wheel,
            int wheelIndex, Rigidbody body, Vector3 velocity, Vector3 angularVelocity,
            Vector3 center)
        {
            // Builds a row that stops the wheel's sphere from sinking into its own support once
            // the spring has used up its travel. Here wheel is the local index and wheelIndex the
            // world index. Ungrounded wheels need no limit.
            var contact = contacts[wheelIndex];
            if (!contact.grounded) return default;

            var ctx = contactSettings[wheelIndex];
            int sampleCount = RCCP_WheelContact.SampleCount(in ctx);
            int centre = sampleCount / 2;
            // A negative winning sample means the contact came from the ray fallback. That case is
            // limited only when it overtravels and the centre sphere overlaps the fallback
            // collider.
            bool fallback = contact.winningSample < 0;
            if (fallback && (contact.overtravel <= 0.0f || !fallbackHits[wheelIndex].centreOverlap))
                return default;

            int first = slot.firstSample + wheel * slot.samplesPerWheel;
            int centreSample = first + centre;
            // The sample index is the wheel's first sample plus the winning sample, or the centre
            // sample for a fallback contact.
            int hitIndex = fallback ? centreSample : first + contact.winningSample;
            var collider = (fallback ? fallbackResults[wheelIndex] : results[hitIndex]).collider;
            if (collider == null) return default;

            var obstacle = collider.attachedRigidbody;
            if (obstacle == body) return default;
            var normal = fallback ? fallbackHits[wheelIndex].normal :
                validatedSamples[hitIndex].normal;
            // A winning sample off the centre is limited only when the valid centre sample hit the
            // same collider on a shared support plane. Otherwise an edge or step hit could pull
            // the wheel sideways.
            if (hitIndex != centreSample && (validatedSamples[centreSample].valid == 0 ||
                results[centreSample].collider != collider ||
                !RCCP_WheelContact.ShareSupportPlane(in ctx, results[centreSample].point,
                validatedSamples[centreSample].normal, contact.point, normal))) return default;
            var axis = frames[wheelIndex].axis;
            var cache = settingsCache[wheelIndex];
            // Remaining travel, projected onto the support normal. Example: travel 0.2,
            // compression 0.15 and no overtravel give 0.05 times the cosine; an overtravel of 0.08
            // gives -0.03, a penetration.
            float gap = (cache.travel - contact.compression -
                contact.overtravel) * Vector3.Dot(axis, normal);
            float dt = slot.deltaTime;
            float minSpeed = GroundLimitMinSpeed(gap, dt);
            var sample = samples[hitIndex];
            var point = sample.origin - axis * cache.startMargin;
            // The pivot is where the sample sphere would meet the support if it stood at the
            // spring start, shifted back by the gap.
            var pivot = point - normal * (sample.radius + gap);
            var pointVelocity = velocity + Vector3.Cross(angularVelocity, pivot - center);
            // A contact already separating at least at the target speed, with a gap wider than the
            // skin, needs no row.
            if (Vector3.Dot(pointVelocity - ObstaclePointSpeed(obstacle, pivot, dt), normal) >= minSpeed && gap > ObstacleSkin)
                return default;
            // A small confirmed step in a static concave mesh is treated as a road seam and
            // limited against its upper face instead.
            if (!fallback && obstacle == null && collider is MeshCollider mesh && !mesh.convex &&
                TryConfirmSmallRoadSeam(mesh, results[hitIndex].point, normal, axis,
                    out var upper))
            {
                normal = upper.normal;
                gap = Vector3.Dot(point - upper.point, normal) - sample.radius;
                minSpeed = GroundLimitMinSpeed(gap, dt);
                pivot = point - normal * (sample.radius + gap);
                pointVelocity = velocity + Vector3.Cross(angularVelocity, pivot - center);
                if (Vector3.Dot(pointVelocity, normal) >= minSpeed && gap > ObstacleSkin)
                    return default;
            }
            // The row leaves wall false, so a ground limit never sets wallContact.
            float pairInverseMass = ObstacleInverseMass(body, pivot, normal) +
                ObstacleInverseMass(obstacle, pivot, normal);
            return new RCCP_WheelSolverWorld.ObstacleContact
            {
                wheel = wheelIndex, obstacle = obstacle, point = pivot,
                normal = normal, minSpeed = minSpeed, inverseMass = pairInverseMass
            };
        }

        static float GroundLimitMinSpeed(float gap, float dt)
        {
            // A penetration is recovered gradually, with a capped separating speed.
            if (!(gap < 0.0f)) return -gap / dt;
            // Penetration past a 1 mm slop is recovered at 20 percent per step, clamped to 0..0.25
            // m/s. Example: gap -0.011 and dt 0.02 give 0.1.
            return Mathf.Clamp((-gap - 0.001f) * 0.2f / dt, 0.0f, 0.25f);
        }

        static bool TryConfirmSmallRoadSeam(MeshCollider mesh, Vector3 edge, Vector3 normal,
            Vector3 axis, out RaycastHit upper)
        {
            upper = default;
            // A normal nearly parallel to the axis has no horizontal direction to probe along, so
            // no seam is confirmed.
            var horizontal = Vector3.ProjectOnPlane(normal, axis);
            if (horizontal.sqrMagnitude < 0.01f) return false;
            horizontal.Normalize();
            var top = edge + axis * 0.04f;
            var side = horizontal * 0.04f;
            // Two downward rays, 0.04 either side of the edge and starting 0.04 above it, must
            // both hit within 0.08 with near-parallel normals.
            if (!mesh.Raycast(new Ray(top - side, -axis), out upper, 0.08f) ||
                !mesh.Raycast(new Ray(top + side, -axis), out var lower, 0.08f) ||
                Vector3.Dot(upper.normal, lower.normal) < 0.995f) return false;
            float sinUpper = Vector3.Dot(upper.normal, axis);
            float sinLower = Vector3.Dot(lower.normal, axis);
            // Both faces must face within the 0.8 cosine limit of the axis, so steep faces are
            // never treated as seams.
            if (sinUpper < 0.8f || sinLower < 0.8f) return false;
            float plane = Vector3.Dot(upper.point - edge, upper.normal) / sinUpper;
            float riser = Vector3.Dot(lower.point - edge, lower.normal) / sinLower;
            float rise = plane - riser;
            // plane and riser are the heights of the two faces at the edge, measured along the
            // axis. The edge must lie within 2 mm of the upper plane and the rise must be over 1
            // mm and at most 1 cm.
            if (Mathf.Abs(plane) > 0.002f || rise <= 0.001f || rise > 0.01f) return false;
            var foot = edge + axis * (plane - rise * 0.5f);
            // A horizontal ray at mid-rise must hit a face that blocks against the 0.25 wall
            // limit, confirming a real vertical step.
            return mesh.Raycast(new Ray(foot + side, -horizontal), out var face, 0.08f) &&
                IsBlockingObstacleFace(face.normal, axis, -horizontal, 0.25f);
        }

        static Vector3 ObstaclePointSpeed(Rigidbody body, Vector3 point, float dt)
        {
            // A null body stands for static geometry with zero velocity. A kinematic body reports
            // only its current point velocity.
            if (body == null) return Vector3.zero;
            var velocity = body.GetPointVelocity(point);
            if (!body.isKinematic)
            {
                // A dynamic body also gets the velocity change its queued force, gravity and
                // torque will cause over dt.
                velocity += ObstacleScheduledLinearChange(body, dt);
                velocity += Vector3.Cross(ObstacleAngularChange(body,
                    body.GetAccumulatedTorque(dt) * dt), point - body.worldCenterOfMass);
            }
            return velocity;
        }

        static float ObstacleInverseMass(Rigidbody body, Vector3 point, Vector3 normal)
        {
            if (body == null || body.isKinematic) return 0.0f;
            // Effective inverse mass along the normal at the point: n·(n/m) + (r×n)·I⁻¹(r×n),
            // honouring frozen axes. Example: mass 1000 at the centre of mass gives 0.001. Null or
            // kinematic bodies contribute zero.
            var arm = Vector3.Cross(point - body.worldCenterOfMass, normal);
            return Vector3.Dot(normal, ObstacleLinearChange(body, normal)) +
                Vector3.Dot(arm, ObstacleAngularChange(body, arm));
        }

        static Vector3 ObstacleScheduledLinearChange(Rigidbody body, float dt)
        {
            var force = body.GetAccumulatedForce(dt);
            // Gravity is added separately when useGravity is set, so the prediction includes the
            // step's weight.
            if (body.useGravity) force += Physics.gravity * body.mass;
            return ObstacleLinearChange(body, force * dt);
        }

        static Vector3 ObstacleLinearChange(Rigidbody body, Vector3 impulse)
        {
            var frozen = body.constraints;
            // Frozen position axes are checked against the world-space impulse components.
            if ((frozen & RigidbodyConstraints.FreezePositionX) != 0) impulse.x = 0.0f;
            if ((frozen & RigidbodyConstraints.FreezePositionY) != 0) impulse.y = 0.0f;
            if ((frozen & RigidbodyConstraints.FreezePositionZ) != 0) impulse.z = 0.0f;
            return impulse / body.mass;
        }

        static Vector3 ObstacleAngularChange(Rigidbody body, Vector3 angularImpulse)
        {
            // The angular impulse is rotated into the principal inertia frame and divided per
            // axis. A zero inertia component or a frozen rotation flag yields no change on that
            // axis before rotating back.
            var frame = body.rotation * body.inertiaTensorRotation;
            var local = Quaternion.Inverse(frame) * angularImpulse;
            var inertia = body.inertiaTensor;
            var frozen = body.constraints;
            local.x = inertia.x > 0.0f &&
                (frozen & RigidbodyConstraints.FreezeRotationX) == 0
                ? local.x / inertia.x : 0.0f;
            local.y = inertia.y > 0.0f &&
                (frozen & RigidbodyConstraints.FreezeRotationY) == 0
                ? local.y / inertia.y : 0.0f;
            local.z = inertia.z > 0.0f &&
                (frozen & RigidbodyConstraints.FreezeRotationZ) == 0
                ? local.z / inertia.z : 0.0f;
            return frame * local;
        }

        static void ValidateSweepHits(bool filterOwnHits)
        {
            // A compound wheel query normally hits a chassis collider repeatedly. Avoid
            // resolving that same collider's Rigidbody once per spherecast sample.
            Collider cachedCollider = null;
            Rigidbody cachedBody = null;
            // Cleans the sweep results in place before validation. A zero normal means no hit and
            // is left as is. A hit whose collider has gone is cleared. The remaining hits are
            // re-queried, recovered, corrected or limited as described below.
            for (int v = 0; v < vehicles.Count; v++)
            {
                var slot = slots[v];
                var body = vehicles[v].Body;
                int end = slot.firstSample + slot.wheelCount * slot.samplesPerWheel;
                for (int i = slot.firstSample; i < end; i++)
                {
                    var hit = results[i];
                    if (hit.normal.sqrMagnitude == 0.0f) continue;
                    var collider = hit.collider;
                    if (collider == null) { results[i] = default; continue; }
                    var sample = samples[i];
                    if (filterOwnHits)
                    {
                        // The Rigidbody lookup is cached per collider reference because
                        // consecutive samples tend to hit the same collider.
                        if (!ReferenceEquals(collider, cachedCollider))
                        {
                            cachedCollider = collider;
                            cachedBody = collider.attachedRigidbody;
                        }
                        if (cachedBody == body)
                        {
                            // Replace the vehicle's own hit with the closest external surface.
                            hit = FirstExternalHit(sample, slot.layerMask, body);
                            results[i] = hit;
                            collider = hit.collider;
                        }
                    }
                    // Hits that start overlapping, at zero distance, are kept unchanged because no
                    // sphere centre can be rebuilt from them.
                    if (hit.distance <= 0.0f) continue;
                    var center = sample.origin + sample.direction * hit.distance;
                    var radialSquared = (center - hit.point).sqrMagnitude;
                    // Example: radius 0.1 gives a tolerance of 0.01; radius 0.03 gives the 0.005
                    // floor.
                    float tolerance = Mathf.Max(0.005f, sample.radius * 0.1f);
                    if (!IsConsistentSweepHit(in sample, hit.distance, radialSquared,
                        tolerance))
                    {
                        // An inconsistent hit is replaced by a recovered mesh entry when one
                        // agrees, and cleared otherwise.
                        results[i] = TryRecoverSweepHit(in sample, hit.distance, collider,
                            tolerance, out var recovered) ? recovered : default;
                        continue;
                    }

                    // A hit point farther from the sphere centre than its radius is corrected
                    // onto the exact mesh face; otherwise the edge slope may be limited.
                    float radialTolerance = sample.radius + Mathf.Max(1.0e-4f,
                        sample.radius * 0.0025f);
                    if (radialSquared > radialTolerance * radialTolerance &&
                        TryCorrectSweepFace(in sample, hit, center, collider, out var corrected))
                        results[i] = corrected;
                    else if (TryLimitEdgeSlope(in slot, body,
                        slot.firstWheel + (i - slot.firstSample) / slot.samplesPerWheel,
                        in sample, ref hit, center))
                        results[i] = hit;
                }
            }
        }

        static bool IsConsistentSweepHit(in RCCP_ContactSample sample, float distance,
            float radialSquared, float tolerance)
        {
            // The cast distance may not exceed the sample length by more than the tolerance, and
            // the hit point must lie within radius ± tolerance of the sphere centre. Example:
            // radius 0.1 and tolerance 0.01 accept 0.09 to 0.11.
            float low = Mathf.Max(0.0f, sample.radius - tolerance), high = sample.radius + tolerance;
            return distance <= sample.distance + tolerance && radialSquared >= low * low && radialSquared <= high * high;
        }

        static bool TryCorrectSweepFace(in RCCP_ContactSample sample, RaycastHit hit, Vector3 center, Collider collider,
            out RaycastHit corrected)
        {
            corrected = default;
            // Use the exact mesh face itself, then require the visible hit and sphere centre
            // to reconstruct its normal before accepting the correction.
            if (!(collider is MeshCollider mesh) || mesh.convex || hit.triangleIndex < 0 ||
                !mesh.Raycast(new Ray(hit.point - sample.direction * 0.015f, sample.direction),
                    out var exact, 0.03f) || exact.triangleIndex != hit.triangleIndex ||
                (exact.point - hit.point).sqrMagnitude > 1.0e-6f ||
                Vector3.Dot(exact.normal, -sample.direction) < 0.5f) return false;

            float centreDistance = Vector3.Dot(center - exact.point, exact.normal);
            // The rebuilt centre must sit one radius off the face within 1 mm, otherwise the exact
            // face does not explain this sweep.
            if (Mathf.Abs(centreDistance - sample.radius) > 1.0e-3f) return false;

            var normalCentre = center - exact.normal * centreDistance;
            // The foot of the perpendicular from the centre must lie on the same triangle.
            if (!TryConfirmSweepPoint(mesh, normalCentre, exact.normal, out corrected) ||
                corrected.triangleIndex != exact.triangleIndex) return false;

            // Require the support plane to continue beyond the original hit point.
            var shoulder = Vector3.ProjectOnPlane(exact.point - normalCentre, exact.normal);
            var lateral = shoulder.normalized;
            if (!TryConfirmSweepPoint(mesh, exact.point + lateral * 0.01f,
                exact.normal, out _)) return false;
            // The original sweep distance is kept, so the solver's compression is unchanged and
            // only the point and normal move.
            corrected.distance = hit.distance;
            return true;
        }

        static bool TryLimitEdgeSlope(in RCCP_WheelSolverSlot slot, Rigidbody body,
            int wheelIndex, in RCCP_ContactSample sample, ref RaycastHit hit, Vector3 center)
        {
            var inward = -sample.direction;
            var supportNormal = (center - hit.point).normalized;
            // Only support normals within the wall limit of the sample's inward direction are
            // limited.
            if (Vector3.Dot(supportNormal, inward) < settingsCache[wheelIndex].cosWall)
                return false;

            var collider = hit.collider;
            // The hub velocity is taken relative to a moving support at the hit point.
            var hubVelocity = slot.body.velocity + Vector3.Cross(
                slot.body.angularVelocity, center - slot.body.centerOfMass);
            var supportBody = collider.attachedRigidbody;
            if (supportBody != null)
                hubVelocity -= supportBody.GetPointVelocity(hit.point);

            var memory = states[wheelIndex].contact;
            // The previous contact's filtered normal defines the surface while it was grounded.
            // Otherwise the inward direction stands in for it.
            var surface = memory.wasGrounded && memory.filteredNormal.sqrMagnitude > 0.25f
                ? memory.filteredNormal : inward;
            var forward = supportNormal - surface * Vector3.Dot(supportNormal, surface);

            // Only a hub moving along the support tangent is limited.
            if (Mathf.Abs(Vector3.Dot(hubVelocity, forward)) < 0.5f) return false;

            // If the hit lies on a flat face whose normal equals the support normal, this is face
            // contact rather than an edge, and the hit is left unchanged.
            var entryRay = new Ray(hit.point + supportNormal * 0.015f, -supportNormal);
            if (collider.Raycast(entryRay, out var interior, 0.03f) &&
                Vector3.Dot(interior.normal, supportNormal) > 0.99999f)
                return false;

            // A probe 5 mm behind the edge and 15 mm above the surface, cast 3 cm down, finds the
            // lower face the wheel is rolling from.
            var low = hit.point - forward.normalized * 0.005f +
                surface * 0.015f;
            if (!collider.Raycast(new Ray(low, -surface), out var lowFace, 0.03f))
                return false;

            var faceNormal = lowFace.normal;
            float inclination = Vector3.Dot(supportNormal, faceNormal);
            // The face must tilt from the support normal, face inward within the wall limit, and
            // contain the hit point within 2 mm.
            if (inclination <= 0.0f || inclination > 0.99999f ||
                Vector3.Dot(faceNormal, inward) < settingsCache[wheelIndex].cosWall ||
                Mathf.Abs(Vector3.Dot(hit.point - lowFace.point, faceNormal)) > 0.002f)
                return false;

            var orthogonal = supportNormal - faceNormal * inclination;
            float slopeLength = orthogonal.magnitude;
            // orthogonal is the unit direction in the face's frame toward the support normal's
            // tilt, and slopeLength is the sine of the tilt.
            orthogonal /= slopeLength;

            float radius = sample.radius;
            // Dividing by the inclination gives the tangent of the tilt, with the inclination
            // floored at 0.258819 so the length stays bounded.
            float tangentLength = slopeLength / Mathf.Max(inclination, 0.258819f);
            // Hub travel this step against the tilt direction. Positive means rolling onto the
            // edge and negative means rolling off it.
            float tangential = -Vector3.Dot(hubVelocity, orthogonal) * slot.deltaTime;
            float limit;
            if (tangential > 0.0001f)
            {
                float normalGap = Mathf.Max(0.0f,
                    radius * slopeLength - tangential);
                // The normal tilt is limited to what the rim covers while advancing tangential.
                // Example: radius 0.3, inclination 0.96, slopeLength 0.28 and tangential 0.05 give
                // normalGap 0.034 and limit (0.29806 - 0.288) / 0.05 ≈ 0.201.
                limit = (Mathf.Sqrt(radius * radius -
                    normalGap * normalGap) - radius * inclination) / tangential;
            }
            else if (tangential < -0.0001f)
            {
                var releaseOrigin = center - orthogonal * tangential;
                // Rolling off casts down from the centre's position after this step's travel to
                // find the upper surface. No hit, or a hit on the vehicle's own body, leaves the
                // edge unlimited.
                if (!Physics.Raycast(releaseOrigin, -faceNormal, out var upper,
                    2.0f * radius - tangential * tangentLength, slot.layerMask,
                    QueryTriggerInteraction.Ignore) || upper.rigidbody == body)
                    return false;
                float upperInclination = Vector3.Dot(upper.normal, faceNormal);
                if (upperInclination <= 0.5f) return false;
                // A shallow upper face (inclination at or below 0.5) is rejected. Otherwise the
                // tilt is capped by the drop still to cover before the sphere meets that face, and
                // by tangentLength.
                limit = Mathf.Min(tangentLength, Mathf.Max(0.0f,
                    upper.distance - radius / upperInclination) / -tangential);
            }
            else return false;

            // The limited normal blends the face normal toward the tilt, and the hit point is
            // placed one radius from the centre along it.
            var limited = (faceNormal + orthogonal * limit).normalized;
            hit.point = center - limited * radius;
            hit.normal = limited;
            return true;
        }

        static bool TryRecoverSweepHit(in RCCP_ContactSample sample, float originalDistance,
            Collider collider, float tolerance, out RaycastHit recovered)
        {
            recovered = default;
            // Recover the mesh entry along the sample ray when it agrees with the original
            // sweep distance.
            if (!(collider is MeshCollider mesh) || mesh.convex ||
                originalDistance > sample.distance + tolerance ||
                !mesh.Raycast(new Ray(sample.origin, sample.direction), out var exact,
                    sample.distance + sample.radius / 0.5f)) return false;
            float cosine = Vector3.Dot(exact.normal, -sample.direction);
            if (cosine < 0.5f) return false;
            // A sphere touching a plane sits radius/cosine short of the ray's entry along the ray.
            // Example: entry 0.5, radius 0.1 and cosine 0.8 give 0.375.
            float distance = exact.distance - sample.radius / cosine;
            // The recovered distance must lie within the sample and within the tolerance of the
            // original sweep distance.
            if (distance <= 0.0f || distance > sample.distance ||
                Mathf.Abs(distance - originalDistance) > tolerance) return false;
            var center = sample.origin + sample.direction * distance;
            var point = center - exact.normal * sample.radius;
            if (!TryConfirmSweepPoint(mesh, point, exact.normal, out var confirmed))
                return false;
            confirmed.distance = distance;
            recovered = confirmed;
            return true;
        }

        static bool TryConfirmSweepPoint(MeshCollider mesh, Vector3 point, Vector3 normal,
            out RaycastHit hit)
        {
            // The point must lie on a face of the same orientation.
            const float travel = 0.015f, tolerance = 2.0e-3f;
            // The ray starts 15 mm out along the normal and reaches 15 mm past the point. The hit
            // must land within 2 mm of the point, on a face whose normal is within the 0.99 cosine
            // limit of the given one.
            var ray = new Ray(point + normal * travel, -normal);
            return mesh.Raycast(ray, out hit, 2.0f * travel) &&
                (hit.point - point).sqrMagnitude <= tolerance * tolerance &&
                Vector3.Dot(hit.normal, normal) >= 0.99f;
        }
        static void FindRayFallbacks()
        {
            for (int v = 0; v < vehicles.Count; v++)
            {
                var slot = slots[v];
                for (int i = 0; i < slot.wheelCount; i++)
                {
                    int wheel = slot.firstWheel + i;
                    // Both fallback buffers are reset each step, so a wheel without a ray this
                    // step carries no previous result.
                    fallbackHits[wheel] = default;
                    fallbackResults[wheel] = default;
                    if (live[wheel] == 0) continue;
                    var ctx = contactSettings[wheel];
                    int first = slot.firstSample + i * slot.samplesPerWheel;
                    int sampleCount = RCCP_WheelContact.SampleCount(in ctx);
                    // The centre sample sits at index sampleCount / 2, counting from the wheel's
                    // first sample.
                    int centre = first + sampleCount / 2;
                    // Skip the ray when the centre sample holds a valid support and no
                    // neighbouring sample offers a higher one.
                    if (hasValidSamples[wheel] != 0 && hits[centre].distance > 0.0f &&
                        !HasHigherSupport(wheel, first, sampleCount, centre,
                            Mathf.Max(0.001f, ctx.contactMargin))) continue;

                    var frame = frames[wheel];
                    float margin = settingsCache[wheel].startMargin;
                    // Cast from the spring start rather than the wheel centre.
                    var rayHit = FirstExternalHit(new RCCP_ContactSample
                    {
                        origin = frame.anchor + frame.axis * margin,
                        direction = -frame.axis,
                        distance = margin + ctx.radius
                    }, slot.layerMask, vehicles[v].Body, true);
                    var collider = rayHit.collider;
                    if (collider == null) continue;
                    {
                        bool centreOverlap = false;
                        var centreSample = samples[centre];
                        // Only colliders on the hit collider's layer are tested. GroundLimit uses
                        // the resulting flag to decide whether a fallback contact is limited.
                        int count = Physics.OverlapSphereNonAlloc(centreSample.origin, centreSample.radius,
                            centreOverlaps, 1 << collider.gameObject.layer, QueryTriggerInteraction.Ignore);
                        for (int c = 0; c < count; c++)
                        {
                            if (centreOverlaps[c] == collider) centreOverlap = true;
                            centreOverlaps[c] = null;
                        }
                        fallbackResults[wheel] = rayHit;
                        fallbackHits[wheel] = new RCCP_FallbackHit { valid = 1,
                            distance = rayHit.distance, point = rayHit.point,
                            normal = rayHit.normal, centreOverlap = centreOverlap };
                    }
                }
            }
        }

        static bool HasHigherSupport(int wheelIndex, int first, int count, int centre,
            float tolerance)
        {
            // Reports whether another sample supports the wheel higher than the centre hit by more
            // than the threshold. An invalid centre means no comparison can be made.
            var center = validatedSamples[centre];
            if (center.valid == 0) return false;
            var cache = settingsCache[wheelIndex];
            var axis = frames[wheelIndex].axis;
            var hit = hits[centre];
            float selected = hit.distance * Vector3.Dot(axis, center.normal);
            // The threshold is the centre's distance projected on its normal, less the tolerance
            // and floored at the tolerance. Example: tolerance 0.001 and distance 0.05 on flat
            // ground give 0.049, measured from the centre hit along its normal.
            float minimum = Mathf.Max(tolerance, selected - tolerance);
            for (int i = first; i < first + count; i++)
            {
                if (i == centre) continue;
                var candidate = validatedSamples[i];
                // A candidate rejected only because its compression exceeded the travel
                // still counts as higher support.
                if (candidate.valid == 0 && (candidate.compression <= cache.travel ||
                    Vector3.Dot(candidate.normal, axis) < cache.cosWall)) continue;
                // Height is measured from the centre hit point along the centre normal.
                float height = Vector3.Dot(hits[i].point - hit.point, center.normal);
                if (height > minimum) return true;
            }
            return false;
        }

        static RaycastHit FirstExternalHit(RCCP_ContactSample sample, int layerMask,
            Rigidbody body, bool ray = false)
        {
            RaycastHit first = default;
            float distance = sample.distance;
            // Triggers are ignored, and the two false flags turn off multiple-face and backface
            // hits.
            var parameters = new QueryParameters(layerMask, false, QueryTriggerInteraction.Ignore, false);
            // Shorten the query while the hit buffer comes back full.
            while (distance > 0.0f)
            {
                if (ray)
                {
                    fallbackCommand[0] = new RaycastCommand(sample.origin,
                        sample.direction, parameters, distance);
                    RaycastCommand.ScheduleBatch(fallbackCommand, ownHitResults, 1, OwnHitCapacity).Complete();
                }
                else
                {
                    ownHitCommand[0] = new SpherecastCommand(sample.origin, sample.radius,
                        sample.direction, parameters, distance);
                    SpherecastCommand.ScheduleBatch(ownHitCommand, ownHitResults,
                        1, OwnHitCapacity).Complete();
                }
                int i = 0;
                float best = float.PositiveInfinity;
                // Keeps the closest hit with positive distance and a valid normal that does not
                // belong to the given body. The first null collider ends the filled part of the
                // buffer.
                for (; i < OwnHitCapacity; i++)
                {
                    var hit = ownHitResults[i];
                    var collider = hit.collider;
                    if (collider == null) break;
                    if (hit.distance <= 0.0f || hit.normal.sqrMagnitude == 0.0f ||
                        hit.distance >= best || collider.attachedRigidbody == body) continue;
                    first = hit;
                    best = hit.distance;
                }
                // A buffer that is not full already holds every hit.
                if (i < OwnHitCapacity || float.IsPositiveInfinity(best)) return first;
                // Query again up to just before the closest external hit found so far.
                distance = RCCP_WheelSolverMath.BeforeHitDistance(best);
            }
            return first;
        }

        public static void StepFixed()
        {
            double now = Time.fixedTimeAsDouble;
            // Repeated calls within one fixed step are ignored, so several callers can trigger the
            // solve safely without doubling it.
            if (now == lastFixedTime) return;
            lastFixedTime = now;
            Step(Time.fixedDeltaTime);
        }

        static void EnsureBuilt()
        {
            // Rebuild runs only when registration changed since the last build.
            if (dirty) Rebuild();
        }

        static void Rebuild()
        {
            // Example: two vehicles with four wheels and five samples per wheel each give 8 wheels
            // and 40 samples.
            int wheelCount = 0;
            int sampleCount = 0;
            foreach (var v in vehicles)
            {
                wheelCount += v.WheelCount;
                sampleCount += v.WheelCount * v.SamplesPerWheel;
            }

            // Captured before DisposeAll, so even a rebind onto a differently-sized array
            // carries over the previous dynamic state for every overlapping wheel.
            var carried = new NativeArray<RCCP_WheelState>(wheelCount, Allocator.Persistent,
                NativeArrayOptions.ClearMemory);
            int outOffset = 0;
            foreach (var v in vehicles)
            {
                int first = v.FirstWheel;
                // An old range that does not fit inside the previous states array is skipped,
                // leaving that vehicle's carried state zeroed.
                if (states.IsCreated && first >= 0 && first + v.WheelCount <= states.Length)
                    NativeArray<RCCP_WheelState>.Copy(states, first, carried, outOffset,
                        v.WheelCount);
                outOffset += v.WheelCount;
            }

            // The old states array is freed here, and the carried copy takes its place.
            DisposeAll();
            states = carried;
            slots = new NativeArray<RCCP_WheelSolverSlot>(vehicles.Count, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            constants = new NativeArray<RCCP_WheelSolverConstants>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            contactSettings = new NativeArray<RCCP_ContactSettings>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            settingsCache = new NativeArray<RCCP_WheelSettingsCache>(wheelCount, Allocator.Persistent,
                NativeArrayOptions.ClearMemory);
            suspension = new NativeArray<RCCP_SuspensionSettings>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            derived = new NativeArray<RCCP_SuspensionDerived>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            tires = new NativeArray<RCCP_TireParams>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            frames = new NativeArray<RCCP_ContactFrame>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            contacts = new NativeArray<RCCP_ContactResult>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            axial = new NativeArray<float>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            drive = new NativeArray<float>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            brake = new NativeArray<float>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            steer = new NativeArray<float>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            alignment = new NativeArray<RCCP_WheelAlignmentInput>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            muLongitudinal = new NativeArray<float>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            muLateral = new NativeArray<float>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            live = new NativeArray<byte>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            inputs = new NativeArray<RCCP_WheelStepInput>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            outputs = new NativeArray<RCCP_WheelStepOutput>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            samples = new NativeArray<RCCP_ContactSample>(sampleCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            commands = new NativeArray<SpherecastCommand>(sampleCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            results = new NativeArray<RaycastHit>(sampleCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            ownHitCommand = new NativeArray<SpherecastCommand>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            fallbackCommand = new NativeArray<RaycastCommand>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            ownHitResults = new NativeArray<RaycastHit>(OwnHitCapacity, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            fallbackResults = new NativeArray<RaycastHit>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            fallbackHits = new NativeArray<RCCP_FallbackHit>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            hits = new NativeArray<RCCP_SampleHit>(sampleCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            validatedSamples = new NativeArray<RCCP_ValidatedSample>(sampleCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            hasValidSamples = new NativeArray<byte>(wheelCount, Allocator.Persistent, NativeArrayOptions.ClearMemory);
            executionMarks = new NativeArray<int>(3, Allocator.Persistent, NativeArrayOptions.ClearMemory);

            // Ranges are assigned contiguously in list order. In the example, the second vehicle
            // gets firstWheel 4 and firstSample 20.
            int w = 0, s = 0;
            for (int i = 0; i < vehicles.Count; i++)
            {
                var v = vehicles[i];
                slots[i] = new RCCP_WheelSolverSlot
                {
                    firstWheel = w, wheelCount = v.WheelCount, firstSample = s, samplesPerWheel = v.SamplesPerWheel
                };
                // Bind fills this vehicle's constants, contact settings, suspension and tire
                // entries. RefreshContactSettings must follow because it derives the cache from
                // those settings.
                v.Bind(w, constants, contactSettings, suspension, tires);
                for (int j = 0; j < v.WheelCount; j++) RefreshContactSettings(w + j);
                w += v.WheelCount;
                s += v.WheelCount * v.SamplesPerWheel;
            }
            dirty = false;
        }
        static void DisposeAll()
        {
            // Free resets each field to default, so a second call frees nothing more and
            // AllocatedNativeBytes reads 0.
            Free(ref slots); Free(ref constants); Free(ref contactSettings);
            Free(ref settingsCache); Free(ref suspension);
            Free(ref derived); Free(ref tires); Free(ref states); Free(ref frames);
            Free(ref contacts); Free(ref axial); Free(ref drive); Free(ref brake); Free(ref alignment);
            Free(ref inputs); Free(ref outputs); Free(ref samples); Free(ref commands);
            Free(ref results); Free(ref hits); Free(ref validatedSamples);
            Free(ref hasValidSamples); Free(ref executionMarks);
            Free(ref ownHitCommand); Free(ref ownHitResults); Free(ref fallbackCommand);
            Free(ref fallbackResults); Free(ref fallbackHits);
            Free(ref steer); Free(ref muLongitudinal); Free(ref muLateral); Free(ref live);
        }

        /// <summary>
        /// BurstDiscard strips this call from Burst-compiled code. The mark therefore stays 1 under
        /// Burst and becomes 0 when the job runs managed.
        /// </summary>
        [BurstDiscard]
        static void MarkManaged(ref int mark)
        {
            mark = 0;
        }

        static void Free<T>(ref NativeArray<T> array) where T : struct
        {
            if (array.IsCreated) array.Dispose();
            array = default;
        }

        [BurstCompile(CompileSynchronously = true)]
        internal struct PrepareJob : IJob
        {
            [ReadOnly] public NativeArray<RCCP_WheelSolverSlot> slots;
            [ReadOnly] public NativeArray<RCCP_WheelSolverConstants> constants;
            [ReadOnly] public NativeArray<RCCP_ContactSettings> settings;
            public NativeArray<RCCP_ContactFrame> frames;
            public NativeArray<RCCP_ContactSample> samples;
            public NativeArray<SpherecastCommand> commands;
            [ReadOnly] public NativeArray<float> steer;
            public NativeArray<int> marks;

            public void Execute()
            {
                // Builds each wheel's contact frame from the slot pose, the wheel's local
                // constants and its steer angle. The samples are written into the shared span at
                // the wheel's first sample, and each becomes one spherecast command using the
                // vehicle's layer mask.
                int executed = 1;
                MarkManaged(ref executed);
                marks[0] = executed;
                var span = samples.AsSpan();
                for (int v = 0; v < slots.Length; v++)
                {
                    var slot = slots[v];
                    var parameters = new QueryParameters(slot.layerMask, false,
                        QueryTriggerInteraction.Ignore, false);
                    for (int i = 0; i < slot.wheelCount; i++)
                    {
                        int wheel = slot.firstWheel + i;
                        var wheelConstants = constants[wheel];
                        var frame = RCCP_WheelContact.Frame(slot.position + slot.rotation * wheelConstants.localAnchor,
                            slot.rotation * wheelConstants.localAxis, slot.rotation * wheelConstants.localForward, steer[wheel]);
                        frames[wheel] = frame;
                        int first = slot.firstSample + i * slot.samplesPerWheel;
                        var wheelSettings = settings[wheel];
                        RCCP_WheelContact.BuildSamples(in wheelSettings, in frame, span, first);
                        for (int s = first; s < first + slot.samplesPerWheel; s++)
                        {
                            var sample = samples[s];
                            commands[s] = new SpherecastCommand(sample.origin, sample.radius,
                                sample.direction, parameters, sample.distance);
                        }
                    }
                }
            }
        }

        [BurstCompile(CompileSynchronously = true)]
        internal struct ValidateContactsJob : IJob
        {
            [ReadOnly] public NativeArray<RCCP_WheelSolverSlot> slots;
            [ReadOnly] public NativeArray<RCCP_ContactSettings> settings;
            [ReadOnly] public NativeArray<RCCP_WheelSettingsCache> settingsCache;
            [ReadOnly] public NativeArray<RCCP_ContactFrame> frames;
            [ReadOnly] public NativeArray<RCCP_ContactSample> samples;
            [ReadOnly] public NativeArray<RaycastHit> results;
            [ReadOnly] public NativeArray<byte> live;
            public NativeArray<RCCP_SampleHit> hits;
            public NativeArray<RCCP_ValidatedSample> validatedSamples;
            public NativeArray<byte> hasValidSamples;
            public NativeArray<int> marks;

            public void Execute()
            {
                // Copies each live wheel's sweep results into sample hits and lets ValidateSamples
                // mark the usable ones. A per-wheel flag records whether any sample is valid.
                int executed = 1;
                MarkManaged(ref executed);
                marks[2] = executed;
                var sampleArray = samples.AsReadOnlySpan();
                var hitArray = hits.AsSpan();
                var validatedArray = validatedSamples.AsSpan();
                for (int v = 0; v < slots.Length; v++)
                {
                    var slot = slots[v];
                    for (int i = 0; i < slot.wheelCount; i++)
                    {
                        int wheel = slot.firstWheel + i;
                        // The flag is cleared before the live check, so dead wheels always read as
                        // having no valid sample.
                        hasValidSamples[wheel] = 0;
                        if (live[wheel] == 0) continue;
                        int first = slot.firstSample + i * slot.samplesPerWheel;
                        for (int s = first; s < first + slot.samplesPerWheel; s++)
                        {
                            var hit = results[s];
                            // A cleared result has a zero normal and therefore counts as no hit.
                            hitArray[s] = new RCCP_SampleHit { hit = hit.normal.sqrMagnitude > 0.0f,
                                distance = hit.distance, point = hit.point, normal = hit.normal };
                        }
                        hasValidSamples[wheel] = RCCP_WheelContact.ValidateSamples(settings[wheel],
                            settingsCache[wheel], frames[wheel], sampleArray, hitArray,
                            validatedArray, first);
                    }
                }
            }
        }

        [BurstCompile(CompileSynchronously = true)]
        internal struct SolveJob : IJob
        {
            [ReadOnly] public NativeArray<RCCP_WheelSolverConstants> constants;
            [ReadOnly] public NativeArray<RCCP_ContactSettings> settings;
            [ReadOnly] public NativeArray<RCCP_WheelSettingsCache> settingsCache;
            [ReadOnly] public NativeArray<RCCP_WheelAlignmentInput> alignment;
            [ReadOnly] public NativeArray<RCCP_SuspensionSettings> suspension;
            [ReadOnly] public NativeArray<RCCP_SuspensionDerived> derived;
            [ReadOnly] public NativeArray<RCCP_TireParams> tires;
            [ReadOnly] public NativeArray<RCCP_ContactFrame> frames;
            [ReadOnly] public NativeArray<RCCP_ValidatedSample> validatedSamples;
            [ReadOnly] public NativeArray<RCCP_FallbackHit> fallbackHits;
            [ReadOnly] public NativeArray<float> drive, brake;
            [ReadOnly] public NativeArray<float> steer;
            [ReadOnly] public NativeArray<float> muLongitudinal, muLateral;
            [ReadOnly] public NativeArray<byte> live;
            public NativeArray<RCCP_WheelSolverSlot> slots;
            [ReadOnly] public NativeArray<RCCP_SampleHit> hits;
            public NativeArray<RCCP_WheelState> states;
            public NativeArray<RCCP_ContactResult> contacts;
            public NativeArray<float> axial;
            public NativeArray<RCCP_WheelStepInput> inputs;
            public NativeArray<RCCP_WheelStepOutput> outputs;
            public Vector3 gravity;
            public NativeArray<int> marks;

            public void Execute()
            {
                // For each vehicle, resolves contacts and spring forces, couples anti-roll pairs,
                // applies alignment, builds tire inputs, integrates the wheels and advances spin.
                // The resulting impulses are stored in the slot.
                int executed = 1;
                MarkManaged(ref executed);
                marks[1] = executed;
                var stateArray = states.AsSpan();
                var validated = validatedSamples.AsReadOnlySpan();
                var hitArray = hits.AsReadOnlySpan();
                float gravityMagnitude = gravity.magnitude;
                for (int v = 0; v < slots.Length; v++)
                {
                    var slot = slots[v];
                    var centerOfMass = slot.body.centerOfMass;
                    for (int i = 0; i < slot.wheelCount; i++)
                    {
                        int wheel = slot.firstWheel + i;
                        if (live[wheel] == 0)
                        {
                            // Dead wheels get an empty contact and no spring force.
                            contacts[wheel] = default; axial[wheel] = 0.0f; continue;
                        }

                        var frame = frames[wheel];
                        var fallback = fallbackHits[wheel];
                        var settingsRecord = settings[wheel];
                        var cacheRecord = settingsCache[wheel];
                        // Contact memory in the wheel state is updated by ref; the fallback hit is
                        // used when no sample wins.
                        var contact = RCCP_WheelContact.ResolveValidated(settingsRecord,
                            cacheRecord, frame, validated, hitArray, slot.firstSample +
                            i * slot.samplesPerWheel, slot.deltaTime, ref stateArray[wheel].contact, fallback);
                        contacts[wheel] = contact;

                        // Velocity of the wheel anchor point, from the body's velocity and angular
                        // velocity.
                        var velocity = slot.body.velocity + Vector3.Cross(
                            slot.body.angularVelocity, frame.anchor - centerOfMass);
                        // The contact cosine is floored at CosMin so the body-rate division along
                        // the normal stays bounded.
                        float cosTheta = Math.Max(contact.cosTheta, RCCP_WheelContact.CosMin);
                        var suspensionInput = new RCCP_SuspensionInput
                        {
                            grounded = contact.grounded, compression = contact.compression,
                            bodyRate = -Vector3.Dot(velocity, contact.normal) / cosTheta,
                            axisRate = -Vector3.Dot(velocity, frame.axis),
                            gravityAlongAxis = Vector3.Dot(gravity, -frame.axis),
                            deltaTime = slot.deltaTime
                        };
                        axial[wheel] = RCCP_Suspension.Evaluate(suspension[wheel], derived[wheel],
                            suspensionInput, ref stateArray[wheel].suspension).total;
                    }

                    // Anti-roll couples opposing wheel pairs by their compression
                    // difference before anything is integrated this step.
                    int pairs = slot.wheelCount - slot.wheelCount % 2;
                    for (int i = 0; i < pairs; i += 2)
                    {
                        int a = slot.firstWheel + i;
                        // Each pair uses the anti-roll setting of its first wheel.
                        RCCP_Suspension.ApplyAntiRoll(constants[a].antiRoll,
                            contacts[a].compression, contacts[a + 1].compression, axial[a], axial[a + 1],
                            contacts[a].grounded, contacts[a + 1].grounded,
                            out float left, out float right, out _);
                        axial[a] = left;
                        axial[a + 1] = right;
                    }

                    for (int i = 0; i < slot.wheelCount; i++)
                    {
                        int wheel = slot.firstWheel + i;
                        var c = constants[wheel];
                        var contact = contacts[wheel];
                        var axis = frames[wheel].axis;
                        var wheelForward = frames[wheel].forward;
                        var wheelRight = frames[wheel].side;
                        float camber = 0.0f;

                        var alignmentInput = alignment[wheel];
                        if (alignmentInput.enabled)
                        {
                            float position = suspension[wheel].targetPosition * c.travel;
                            camber = RCCP_WheelAlignment.ApplyContact(alignmentInput,
                                ref contact, axis, slot.rotation * c.localForward,
                                steer[wheel], position, out wheelForward, out wheelRight);
                            contacts[wheel] = contact;
                        }

                        // Spring force is clamped non-negative after anti-roll, so the suspension
                        // never pulls the wheel toward the ground.
                        axial[wheel] = Math.Max(0.0f, axial[wheel]);
                        bool tireGrounded = live[wheel] != 0 &&
                            contact.grounded && contact.tireCapable;
                        inputs[wheel] = new RCCP_WheelStepInput
                        {
                            grounded = tireGrounded,
                            contactPoint = contact.point,
                            forcePoint = contact.point + axis * c.forceAppPointDistance,
                            axis = axis, longitudinal = contact.longitudinal, lateral = contact.lateral,
                            suspensionForce = axial[wheel],
                            normalLoad = axial[wheel] * Math.Max(0.0f, contact.cosTheta),
                            referenceLoad = c.sprungMass * gravityMagnitude,
                            cornerMass = c.sprungMass, radius = c.radius, inertia = c.inertia,
                            driveTorque = live[wheel] != 0 ? drive[wheel] : 0.0f,
                            brakeTorque = live[wheel] != 0 ? brake[wheel] : 0.0f,
                            muScaleLongitudinal = muLongitudinal[wheel], muScaleLateral = muLateral[wheel],
                            camberRadians = camber, camberStiffness = alignmentInput.enabled ?
                                alignmentInput.camberStiffness : 0.0f,
                            wheelForward = wheelForward, wheelRight = wheelRight
                        };
                    }

                    // The integrator gets only this vehicle's wheel range through span slices and
                    // writes the vehicle's total impulses into the slot.
                    RCCP_WheelIntegrator.Step(slot.body, inputs.AsReadOnlySpan().Slice(slot.firstWheel, slot.wheelCount),
                        tires.AsReadOnlySpan().Slice(slot.firstWheel, slot.wheelCount),
                        stateArray.Slice(slot.firstWheel, slot.wheelCount),
                        outputs.AsSpan().Slice(slot.firstWheel, slot.wheelCount),
                        slot.wheelCount, slot.deltaTime, slot.substeps,
                        out slot.linearImpulse, out slot.angularImpulse);
                    for (int i = 0; i < slot.wheelCount; i++)
                    {
                        int wheel = slot.firstWheel + i;
                        // Spin angle advances by omega times dt and is wrapped after integration.
                        stateArray[wheel].spinAngle = RCCP_WheelSolverMath.WrapSpin(
                            stateArray[wheel].spinAngle + stateArray[wheel].omega * slot.deltaTime);
                    }
                    // The slot is written back so Step can read the impulses after the job.
                    slots[v] = slot;
                }
            }
        }
    }
}
