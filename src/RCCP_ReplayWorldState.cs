using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The live world a replay leaves and returns to: before the replay it keeps the state of every recorded vehicle
    /// and prop (the restore point), then freezes them for playback (props held kinematic, the vehicles' controls locked
    /// to the replay, no live contact effects, damage or skidmarks, and no collisions between the recorded bodies).
    /// Restore gives everything back as it was; the resume variant lets the bodies present at the resume frame keep
    /// their replay pose and damage.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_ReplayWorldState
    {
        /// <summary>Everything a vehicle gets back after a replay.</summary>
        sealed class VehicleRecord
        {
            public RCCP_CarController car;
            public Rigidbody rb;
            public Vector3 position, velocity, angularVelocity;
            public Quaternion rotation;
            public bool isKinematic, canControl;
            public RigidbodyInterpolation interpolation;
            public int gear, targetGear;
            public RCCP_Gearbox.CurrentGearState.GearState gearState;
            public RCCP_Gearbox.SemiAutomaticDNRPGear selector;
            public bool shifting, overrideGear;
            public float engineRPM;
            public bool engineRunning;
            public bool lowBeam, highBeam, indicatorLeft, indicatorRight, indicatorAll;
            public float fuel, nosTimer;
            public RCCP_DamageData.RCCP_DamageSnapshot damage;
            public LayerMask damageFilter;
            public bool[] drawSkid;
        }

        /// <summary>What a prop gets back after a replay.</summary>
        sealed class PropRecord
        {
            public Rigidbody rb;
            public Vector3 position, velocity, angularVelocity;
            public Quaternion rotation;
            public bool isKinematic;
        }

        const int ReleaseDelaySteps = 2;

        readonly RCCP_ReplayDirector director;
        readonly List<VehicleRecord> vehicles = new List<VehicleRecord>();
        readonly List<PropRecord> props = new List<PropRecord>();
        readonly List<Collider> ignoredA = new List<Collider>(), ignoredB = new List<Collider>();
        readonly List<RCCP_CarController> transient = new List<RCCP_CarController>();
        readonly List<Rigidbody> pendingBodies = new List<Rigidbody>();
        readonly List<RigidbodyInterpolation> pendingModes = new List<RigidbodyInterpolation>();
        int releaseSteps;

        public RCCP_ReplayWorldState(RCCP_ReplayDirector director)
        {
            this.director = director;
        }

        /// <summary>
        /// Keeps the restore point: the state of the capture's vehicles and props now.
        /// </summary>
        public void Capture(RCCP_ReplayCapture capture)
        {
            vehicles.Clear();
            props.Clear();

            RCCP_CarController[] slots = capture.Slots;
            for (int s = 0; s < slots.Length; s++)
            {
                RCCP_CarController car = slots[s];
                if (car == null || car.Rigid == null) continue;

                VehicleRecord record = new VehicleRecord { car = car, rb = car.Rigid, canControl = car.canControl };
                record.position = record.rb.position;
                record.rotation = record.rb.rotation;
                record.velocity = record.rb.linearVelocity;
                record.angularVelocity = record.rb.angularVelocity;
                record.isKinematic = record.rb.isKinematic;
                record.interpolation = record.rb.interpolation;

                RCCP_Gearbox box = car.Gearbox;
                if (box != null)
                {
                    record.gear = box.currentGear;
                    record.targetGear = box.TargetGear;
                    record.gearState = box.currentGearState.gearState;
                    record.selector = box.automaticGearSelector;
                    record.shifting = box.shiftingNow;
                    record.overrideGear = box.overrideGear;
                }

                RCCP_Engine engine = car.Engine;
                record.engineRPM = engine != null ? engine.engineRPM : car.engineRPM;
                record.engineRunning = engine != null && engine.engineRunning;

                RCCP_Lights lights = car.Lights;
                if (lights != null)
                {
                    record.lowBeam = lights.lowBeamHeadlights;
                    record.highBeam = lights.highBeamHeadlights;
                    record.indicatorLeft = lights.indicatorsLeft;
                    record.indicatorRight = lights.indicatorsRight;
                    record.indicatorAll = lights.indicatorsAll;
                }

                RCCP_OtherAddons addons = car.OtherAddonsManager;
                if (addons != null && addons.FuelTank != null) record.fuel = addons.FuelTank.fuelTankCapacity;
                if (addons != null && addons.Nos != null) record.nosTimer = addons.Nos.timer;

                if (car.Damage != null)
                {
                    record.damage = RCCP_DamageData.CaptureSnapshot(car);
                    record.damageFilter = car.Damage.damageFilter;
                }

                RCCP_WheelCollider[] wheels = car.AllWheelColliders;
                record.drawSkid = new bool[wheels.Length];
                for (int w = 0; w < wheels.Length; w++) record.drawSkid[w] = wheels[w] != null && wheels[w].drawSkid;

                vehicles.Add(record);
            }

            Rigidbody[] bodies = capture.Props;
            for (int p = 0; bodies != null && p < bodies.Length; p++)
            {
                Rigidbody rb = bodies[p];
                if (rb == null) continue;
                props.Add(new PropRecord { rb = rb, position = rb.position, rotation = rb.rotation, velocity = rb.linearVelocity, angularVelocity = rb.angularVelocity, isKinematic = rb.isKinematic });
            }
        }

        /// <summary>
        /// Freezes the captured world for playback: props kinematic, the vehicles' controls locked to the replay, their
        /// live contacts muted, their damage and skidmarks off, and no collisions between any two recorded bodies.
        /// </summary>
        public void Freeze(RCCP_ReplayCapture capture)
        {
            for (int p = 0; p < props.Count; p++)
                if (props[p].rb != null) props[p].rb.isKinematic = true;

            for (int v = 0; v < vehicles.Count; v++)
            {
                RCCP_CarController car = vehicles[v].car;
                if (car == null) continue;
                if (car.Inputs != null) car.Inputs.ReplayLocked = true;
                car.replaySuppressLiveContacts = true;
                if (car.Damage != null) car.Damage.damageFilter = 0;
            }

            HoldSkidmarksOff();
            RefreshIsolation(capture);
        }

        /// <summary>
        /// Turns off collisions between every two colliders of different recorded bodies (vehicles with their parts, and
        /// props) that still collide.
        /// </summary>
        public void RefreshIsolation(RCCP_ReplayCapture capture)
        {
            List<Collider[]> groups = new List<Collider[]>();
            for (int v = 0; v < vehicles.Count; v++)
                if (vehicles[v].car != null) groups.Add(vehicles[v].car.GetComponentsInChildren<Collider>(true));
            for (int p = 0; p < props.Count; p++)
                if (props[p].rb != null) groups.Add(props[p].rb.GetComponentsInChildren<Collider>(true));

            for (int i = 0; i < groups.Count; i++)
                for (int j = i + 1; j < groups.Count; j++)
                    foreach (Collider a in groups[i])
                        foreach (Collider b in groups[j])
                        {
                            if (a == null || b == null || Physics.GetIgnoreCollision(a, b)) continue;
                            Physics.IgnoreCollision(a, b, true);
                            ignoredA.Add(a);
                            ignoredB.Add(b);
                        }
        }

        /// <summary>True for a body of a recorded vehicle (its own, or one of its parts).</summary>
        public bool IsParticipantPart(Rigidbody rb)
        {
            if (rb == null) return false;
            RCCP_CarController owner = rb.GetComponentInParent<RCCP_CarController>(true);
            for (int v = 0; v < vehicles.Count; v++)
                if (owner != null && vehicles[v].car == owner) return true;
            return false;
        }

        /// <summary>Adds the bodies the replay holds frozen (the props) to the list.</summary>
        public void CopyFrozenBodies(List<Rigidbody> into)
        {
            for (int p = 0; p < props.Count; p++)
                if (props[p].rb != null) into.Add(props[p].rb);
        }

        /// <summary>Holds the props kinematic again after something (a damage restore) let them go.</summary>
        public void RestorePartKinematics()
        {
            if (!RCCP_ReplayDirector.IsActive) return;
            for (int p = 0; p < props.Count; p++)
                if (props[p].rb != null) props[p].rb.isKinematic = true;
        }

        /// <summary>Turns the recorded vehicles' skidmarks off again (a level-of-detail change may have turned them on).</summary>
        public void HoldSkidmarksOff()
        {
            for (int v = 0; v < vehicles.Count; v++)
            {
                RCCP_CarController car = vehicles[v].car;
                if (car == null) continue;
                RCCP_WheelCollider[] wheels = car.AllWheelColliders;
                for (int w = 0; w < wheels.Length; w++)
                    if (wheels[w] != null) wheels[w].drawSkid = false;
            }
        }

        /// <summary>The vehicles a saved clip spawned: they are not restored, as they leave with the clip.</summary>
        public void SetTransientVehicles(List<RCCP_CarController> cars)
        {
            transient.Clear();
            if (cars != null) transient.AddRange(cars);
        }

        /// <summary>Gives back everything the replay changed, to the state of the restore point.</summary>
        public void Restore()
        {
            Restore(null, null);
        }

        /// <summary>
        /// Gives back everything the replay changed. Vehicles and props in the sets (present at the resume frame) keep
        /// their replay pose, velocity and damage; everything else returns to the restore point.
        /// </summary>
        public void Restore(HashSet<RCCP_CarController> keepPose, HashSet<Rigidbody> keepProps)
        {
            for (int i = 0; i < ignoredA.Count; i++)
                if (ignoredA[i] != null && ignoredB[i] != null) Physics.IgnoreCollision(ignoredA[i], ignoredB[i], false);
            ignoredA.Clear();
            ignoredB.Clear();

            for (int v = 0; v < vehicles.Count; v++)
            {
                VehicleRecord record = vehicles[v];
                RCCP_CarController car = record.car;
                if (car == null || transient.Contains(car)) continue;
                bool keep = keepPose != null && keepPose.Contains(car);

                Rigidbody rb = record.rb;
                rb.isKinematic = record.isKinematic;
                // The interpolation comes back a couple of steps later, so the body is not drawn blending from its
                // replay pose to its restored one.
                rb.interpolation = RigidbodyInterpolation.None;
                pendingBodies.Add(rb);
                pendingModes.Add(record.interpolation);
                if (!keep)
                {
                    rb.position = record.position;
                    rb.rotation = record.rotation;
                    car.transform.SetPositionAndRotation(record.position, record.rotation);
                    if (!rb.isKinematic)
                    {
                        rb.linearVelocity = record.velocity;
                        rb.angularVelocity = record.angularVelocity;
                    }
                }

                car.canControl = record.canControl;
                if (car.Inputs != null)
                {
                    car.Inputs.ReplayLocked = false;
                    car.Inputs.replayInputs.Reset();
                }

                RCCP_Gearbox box = car.Gearbox;
                if (box != null && !keep)
                {
                    // A shift under way at the restore point comes back finished, never stuck half way.
                    box.shiftingNow = false;
                    box.currentGear = record.shifting && record.targetGear >= 0 ? record.targetGear : record.gear;
                    box.currentGearState.gearState = record.shifting ? (record.targetGear < 0 ? RCCP_Gearbox.CurrentGearState.GearState.InReverseGear : RCCP_Gearbox.CurrentGearState.GearState.InForwardGear) : record.gearState;
                    box.automaticGearSelector = record.selector;
                }

                if (box != null)
                {
                    box.shiftingNow = false;
                    box.overrideGear = record.overrideGear;
                }

                RCCP_Engine engine = car.Engine;
                if (engine != null)
                {
                    engine.engineRunning = record.engineRunning;
                    if (!keep) engine.engineRPM = record.engineRPM;
                }

                if (!keep) car.engineRPM = record.engineRPM;

                RCCP_Lights lights = car.Lights;
                if (lights != null)
                {
                    lights.lowBeamHeadlights = record.lowBeam;
                    lights.highBeamHeadlights = record.highBeam;
                    lights.indicatorsLeft = record.indicatorLeft;
                    lights.indicatorsRight = record.indicatorRight;
                    lights.indicatorsAll = record.indicatorAll;
                }

                RCCP_OtherAddons addons = car.OtherAddonsManager;
                if (addons != null && addons.FuelTank != null)
                {
                    addons.FuelTank.fuelTankCapacity = record.fuel;
                    addons.FuelTank.ClearEmptyLatch();
                }

                if (addons != null && addons.Nos != null)
                {
                    addons.Nos.timer = record.nosTimer;
                    addons.Nos.ClearEmptyLatch();
                }

                if (car.Damage != null)
                {
                    if (!keep && record.damage != null) RCCP_ReplayPlayback.RestoreDamage(car, record.damage);
                    car.Damage.damageFilter = record.damageFilter;
                }

                RCCP_WheelCollider[] wheels = car.AllWheelColliders;
                for (int w = 0; w < wheels.Length && w < record.drawSkid.Length; w++)
                    if (wheels[w] != null) wheels[w].drawSkid = record.drawSkid[w];

                car.replaySuppressLiveContacts = false;
                RCCP_WheelSolver.ResetWheels(car);
            }

            for (int p = 0; p < props.Count; p++)
            {
                PropRecord record = props[p];
                Rigidbody rb = record.rb;
                if (rb == null) continue;
                bool keep = keepProps != null && keepProps.Contains(rb);
                rb.isKinematic = record.isKinematic;
                if (keep) continue;
                rb.position = record.position;
                rb.rotation = record.rotation;
                rb.transform.SetPositionAndRotation(record.position, record.rotation);
                if (!rb.isKinematic)
                {
                    rb.linearVelocity = record.velocity;
                    rb.angularVelocity = record.angularVelocity;
                }
            }

            vehicles.Clear();
            props.Clear();
            transient.Clear();
            releaseSteps = ReleaseDelaySteps;
            Physics.SyncTransforms();
        }

        /// <summary>Gives the restored bodies their interpolation back at once.</summary>
        public void ReleaseOverrides()
        {
            for (int i = 0; i < pendingBodies.Count; i++)
                if (pendingBodies[i] != null) pendingBodies[i].interpolation = pendingModes[i];
            pendingBodies.Clear();
            pendingModes.Clear();
            releaseSteps = 0;
        }

        /// <summary>Counts a physics step toward giving the restored bodies their interpolation back.</summary>
        public void TickPendingRelease()
        {
            if (pendingBodies.Count == 0 || RCCP_ReplayDirector.IsActive) return;
            if (--releaseSteps <= 0) ReleaseOverrides();
        }
    }
}
