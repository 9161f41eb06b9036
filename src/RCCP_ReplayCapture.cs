using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The recording side of the replay director: picks the vehicles and props that are recorded (the participants), writes
    /// their state into the replay buffer every recorded step, and keeps the impacts of the participants as buffer events,
    /// each damaging one with a snapshot of the vehicle's damage from just before it. Per-step work allocates nothing.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_ReplayCapture : IDisposable
    {
        /// <summary>A pre-impact damage snapshot and the impact it belongs to.</summary>
        sealed class SnapshotEntry
        {
            public int id;
            public RCCP_CarController car;
            public long frame;
            public long bytes;
            public RCCP_DamageData.RCCP_DamageSnapshot snapshot;
        }

        const int WheelStride = RCCP_ReplayDirector.MaxWheelsPerVehicle;

        // A jump shorter than this (a car set down beside another, a reset on the spot) stays in its run and plays back
        // as a jump; a longer one (a respawn, a transport elsewhere) starts the slot over.
        const float RestartJump = 20f;

        readonly RCCP_ReplayDirector director;
        readonly RCCP_ReplayBuffer buffer;
        readonly RCCP_CarController[] slots;
        readonly long[] slotFirstFrames;
        readonly Rigidbody[] props;
        readonly Collider[] overlapHits = new Collider[256];
        readonly List<SnapshotEntry> snapshots = new List<SnapshotEntry>();

        RCCP_CarController[] candidates = new RCCP_CarController[32];
        float[] candidateDistances = new float[32];
        bool overridden, disposed;
        int nextSnapshotId;
        long snapshotBytes;
        bool budgetExceededByFloorWarned;

        /// <summary>
        /// Makes the capture for the director's buffer and starts listening to the vehicles' impacts.
        /// </summary>
        public RCCP_ReplayCapture(RCCP_ReplayDirector director, RCCP_ReplayBuffer buffer)
        {
            this.director = director;
            this.buffer = buffer;
            slots = new RCCP_CarController[buffer.MaxVehicles];
            slotFirstFrames = new long[buffer.MaxVehicles];
            props = new Rigidbody[buffer.MaxProps];
            RCCP_Events.OnRCCPCollisionEnter += OnCollisionEnter;
        }

        /// <summary>The recorded vehicle of each slot, or null.</summary>
        public RCCP_CarController[] Slots { get { return slots; } }

        /// <summary>The recorded prop of each prop slot, or null.</summary>
        public Rigidbody[] Props { get { return props; } }

        /// <summary>The slot the vehicle is recorded in, or -1.</summary>
        public int SlotOf(RCCP_CarController car)
        {
            if (car == null) return -1;
            for (int i = 0; i < slots.Length; i++)
                if (ReferenceEquals(slots[i], car)) return i;
            return -1;
        }

        /// <summary>
        /// The first frame of the slot's current run: where its vehicle joined the recording, or where it last jumped
        /// (a teleport or a respawn).
        /// </summary>
        public long SlotFirstFrame(int slot)
        {
            return slot >= 0 && slot < slotFirstFrames.Length ? slotFirstFrames[slot] : -1;
        }

        #region Participants

        /// <summary>
        /// Picks the recorded vehicles: the ones nearest the player vehicle (or the player camera without one). A
        /// recorded vehicle keeps its slot while it ranks within maxVehicles + 4; the player vehicle always gets a slot,
        /// taking the farthest other one's if none is free.
        /// </summary>
        public void RefreshParticipants()
        {
            if (overridden || disposed) return;

            RCCP_SceneManager sceneManager = RCCP_SceneManager.Instance;
            RCCP_CarController player = sceneManager != null ? sceneManager.activePlayerVehicle : null;
            if (player != null && !IsRecordable(player)) player = null;

            Vector3 centre = Vector3.zero;
            if (player != null) centre = player.transform.position;
            else if (Camera.main != null) centre = Camera.main.transform.position;

            int count = 0;
            List<RCCP_CarController> all = sceneManager != null ? sceneManager.allVehicles : null;
            int total = (all != null ? all.Count : 0) + 1;
            if (candidates.Length < total)
            {
                candidates = new RCCP_CarController[total * 2];
                candidateDistances = new float[total * 2];
            }

            if (player != null) Add(player, centre, ref count);
            for (int i = 0; all != null && i < all.Count; i++)
                if (all[i] != player && IsRecordable(all[i])) Add(all[i], centre, ref count);

            // Nearest first; the player stays in front with a distance of -1.
            for (int i = 1; i < count; i++)
            {
                RCCP_CarController car = candidates[i];
                float distance = candidateDistances[i];
                int j = i - 1;
                while (j >= 0 && candidateDistances[j] > distance)
                {
                    candidates[j + 1] = candidates[j];
                    candidateDistances[j + 1] = candidateDistances[j];
                    j--;
                }

                candidates[j + 1] = car;
                candidateDistances[j + 1] = distance;
            }

            int keepRank = slots.Length + 4;
            for (int s = 0; s < slots.Length; s++)
            {
                if (slots[s] == null) { slots[s] = null; continue; }
                int rank = RankOf(slots[s], count);
                if (rank < 0 || rank >= keepRank) slots[s] = null;
            }

            for (int rank = 0; rank < count && rank < slots.Length; rank++)
            {
                RCCP_CarController car = candidates[rank];
                if (SlotOf(car) >= 0) continue;

                int free = FreeSlot();
                // Only the player takes a slot away: from the recorded vehicle that ranks last.
                if (free < 0 && car == player)
                {
                    int worst = -1, worstRank = -1;
                    for (int s = 0; s < slots.Length; s++)
                    {
                        int r = RankOf(slots[s], count);
                        if (slots[s] != player && r > worstRank) { worst = s; worstRank = r; }
                    }

                    free = worst;
                }

                if (free < 0) continue;
                slots[free] = car;
                slotFirstFrames[free] = buffer.NextFrame;
            }
        }

        void Add(RCCP_CarController car, Vector3 centre, ref int count)
        {
            candidates[count] = car;
            candidateDistances[count] = count == 0 && car == RCCP_SceneManager.Instance.activePlayerVehicle ? -1f : (car.transform.position - centre).sqrMagnitude;
            count++;
        }

        int RankOf(RCCP_CarController car, int count)
        {
            if (car == null) return -1;
            for (int i = 0; i < count; i++)
                if (ReferenceEquals(candidates[i], car)) return i;
            return -1;
        }

        int FreeSlot()
        {
            for (int s = 0; s < slots.Length; s++)
                if (slots[s] == null) return s;
            return -1;
        }

        static bool IsRecordable(RCCP_CarController car)
        {
            return car != null && car.isActiveAndEnabled && car.Rigid != null;
        }

        /// <summary>
        /// Picks the recorded props: loose, moving Rigidbodies within the director's prop radius of a recorded vehicle,
        /// which belong to no vehicle. A recorded prop keeps its slot while it stays loose and in range.
        /// </summary>
        public void RefreshProps()
        {
            if (overridden || disposed || props.Length == 0) return;

            float radius = director != null ? director.propRadius : 30f;
            for (int p = 0; p < props.Length; p++)
            {
                Rigidbody body = props[p];
                if (body == null) { props[p] = null; continue; }
                if (!IsLooseProp(body) || !NearParticipant(body.position, radius * 1.5f)) props[p] = null;
            }

            for (int s = 0; s < slots.Length; s++)
            {
                if (slots[s] == null) continue;
                int hits = Physics.OverlapSphereNonAlloc(slots[s].transform.position, radius, overlapHits);
                for (int h = 0; h < hits; h++)
                {
                    Rigidbody body = overlapHits[h] != null ? overlapHits[h].attachedRigidbody : null;
                    if (body == null || PropIndex(body) >= 0 || !IsLooseProp(body)) continue;
                    int free = Array.IndexOf(props, null);
                    if (free < 0) return;
                    props[free] = body;
                }
            }
        }

        bool NearParticipant(Vector3 position, float radius)
        {
            for (int s = 0; s < slots.Length; s++)
                if (slots[s] != null && (slots[s].transform.position - position).sqrMagnitude <= radius * radius) return true;
            return false;
        }

        int PropIndex(Rigidbody body)
        {
            for (int p = 0; p < props.Length; p++)
                if (ReferenceEquals(props[p], body)) return p;
            return -1;
        }

        static bool IsLooseProp(Rigidbody body)
        {
            if (body.isKinematic || !body.gameObject.activeInHierarchy) return false;
            for (Transform t = body.transform; t != null; t = t.parent)
                if (t.GetComponent<RCCP_CarController>() != null) return false;
            return true;
        }

        /// <summary>
        /// A fixed set of vehicles for the slots (a saved clip's), with no discovery: each slot's run starts at its first
        /// present frame in the buffer.
        /// </summary>
        public void OverrideSlots(RCCP_CarController[] vehicles)
        {
            overridden = true;
            for (int s = 0; s < slots.Length; s++)
            {
                slots[s] = vehicles != null && s < vehicles.Length ? vehicles[s] : null;
                slotFirstFrames[s] = buffer.OldestFrame;
                for (long f = buffer.OldestFrame; f <= buffer.NewestFrame; f++)
                {
                    if ((buffer.Vehicle(f, s).flags & RCCP_ReplayVehicleFlags.Present) == 0) continue;
                    slotFirstFrames[s] = f;
                    break;
                }
            }
        }

        /// <summary>A fixed set of props (a saved clip's), with no discovery.</summary>
        public void OverrideProps(Rigidbody[] bodies)
        {
            overridden = true;
            for (int p = 0; p < props.Length; p++)
                props[p] = bodies != null && p < bodies.Length ? bodies[p] : null;
        }

        #endregion

        #region Sampling

        /// <summary>
        /// Writes the recorded vehicles' and props' state at the start of the step into the frame: pose, velocities,
        /// controls, gear, engine, lights and wheels. Props are written on even frames. A vehicle that jumped since the
        /// last frame (a teleport) starts a new run in its slot.
        /// </summary>
        public void SampleEarly(long frame)
        {
            if (disposed || !buffer.Contains(frame)) return;

            for (int s = 0; s < slots.Length; s++)
            {
                RCCP_CarController car = slots[s];
                if (car == null || !car.isActiveAndEnabled) continue;

                Rigidbody rb = car.Rigid;
                ref RCCP_ReplayVehicleFrame row = ref buffer.VehicleRef(frame, s);
                row.position = rb.position;
                row.rotation = rb.rotation;
                row.velocity = rb.linearVelocity;
                row.angularVelocity = rb.angularVelocity;

                // A gap, or a long jump the vehicle's wheel solver took for a teleport in the last step, starts a new
                // run: from the frame the jumped pose was first written in.
                if (slotFirstFrames[s] < frame && buffer.Contains(frame - 1))
                {
                    if ((buffer.Vehicle(frame - 1, s).flags & RCCP_ReplayVehicleFlags.Present) == 0)
                        slotFirstFrames[s] = frame;
                    else if (car.WheelSolver != null && car.WheelSolver.TeleportDetectedLastStep && slotFirstFrames[s] < frame - 1 && buffer.Contains(frame - 2)
                             && (buffer.Vehicle(frame - 1, s).position - buffer.Vehicle(frame - 2, s).position).magnitude > RestartJump)
                        slotFirstFrames[s] = frame - 1;
                }

                row.throttleP = car.throttleInput_P;
                row.brakeP = car.brakeInput_P;
                row.steerP = car.steerInput_P;
                row.handbrakeP = car.handbrakeInput_P;
                row.clutchP = car.clutchInput_P;
                row.nosP = car.nosInput_P;
                row.throttleV = car.throttleInput_V;
                row.brakeV = car.brakeInput_V;
                row.steerV = car.steerInput_V;
                row.handbrakeV = car.handbrakeInput_V;
                row.clutchV = car.clutchInput_V;
                row.gearInputV = car.gearInput_V;
                row.fuelV = car.fuelInput_V;
                row.nosV = car.nosInput_V;
                row.engineRPM = car.engineRPM;

                RCCP_ReplayVehicleFlags flags = RCCP_ReplayVehicleFlags.Present;
                RCCP_Gearbox box = car.Gearbox;
                if (box != null)
                {
                    row.gear = (sbyte)box.currentGear;
                    row.gearState = (byte)box.currentGearState.gearState;
                    if (box.shiftingNow) flags |= RCCP_ReplayVehicleFlags.Shifting;
                }

                RCCP_Engine engine = car.Engine;
                if (engine != null && engine.engineRunning) flags |= RCCP_ReplayVehicleFlags.EngineRunning;
                if (car.canControl) flags |= RCCP_ReplayVehicleFlags.CanControl;
                if (car.Inputs != null && car.Inputs.overridePlayerInputs) flags |= RCCP_ReplayVehicleFlags.ExternalControl;
                row.flags = flags;

                RCCP_WheelCollider[] wheels = car.AllWheelColliders;
                for (int w = 0; w < WheelStride && w < buffer.MaxWheelsPerVehicle && w < wheels.Length; w++)
                {
                    RCCP_WheelCollider wheel = wheels[w];
                    if (wheel == null) continue;
                    ref RCCP_ReplayWheelFrame wheelRow = ref buffer.WheelRef(frame, s, w);
                    wheelRow.rpm = wheel.Rpm;
                    byte wheelFlags = 0;
                    if (wheel.isGrounded) wheelFlags |= RCCP_ReplayWheelFrame.FlagGrounded;
                    wheelRow.flags = wheelFlags;
                }
            }

            if (frame % 2 != 0) return;
            for (int p = 0; p < props.Length; p++)
            {
                Rigidbody body = props[p];
                if (body == null || !body.gameObject.activeInHierarchy) continue;
                ref RCCP_ReplayPropFrame row = ref buffer.PropRef(frame, p);
                row.position = body.position;
                row.rotation = body.rotation;
                row.present = true;
            }
        }

        /// <summary>
        /// Adds what the vehicles' own parts decided during the step (the turbo's blow-off) to the frame.
        /// </summary>
        public void SampleLate(long frame)
        {
            if (disposed || !buffer.Contains(frame)) return;

            for (int s = 0; s < slots.Length; s++)
            {
                RCCP_CarController car = slots[s];
                if (car == null || !car.isActiveAndEnabled) continue;
                RCCP_Engine engine = car.Engine;
                if (engine != null && engine.turboBlowOut) buffer.VehicleRef(frame, s).flags |= RCCP_ReplayVehicleFlags.TurboBlowOut;
            }
        }

        #endregion

        #region Impacts and damage snapshots

        void OnCollisionEnter(RCCP_CarController car, Collision collision)
        {
            int slot = SlotOf(car);
            if (slot < 0 || director == null || overridden || disposed) return;
            long frame = director.ImpactFrame;
            if (frame < 0 || !buffer.Contains(frame)) return;

            Transform t = car.transform;
            Vector3 point = t.position, normal = Vector3.zero;
            if (collision.contactCount > 0)
            {
                point = Vector3.zero;
                for (int i = 0; i < collision.contactCount; i++)
                {
                    ContactPoint contact = collision.GetContact(i);
                    point += contact.point;
                    normal += contact.normal;
                }

                point /= collision.contactCount;
            }

            RCCP_ReplayEvent replayEvent = new RCCP_ReplayEvent
            {
                frame = frame,
                slot = slot,
                localPoint = t.InverseTransformPoint(point),
                localNormal = t.InverseTransformDirection(normal.normalized),
                localImpulse = t.InverseTransformDirection(collision.impulse),
                relativeVelocity = collision.relativeVelocity.magnitude,
                snapshotId = -1
            };

            if (RCCP_ReplayPlayback.WillDent(car, collision.gameObject, collision.impulse.magnitude))
            {
                replayEvent.snapshotId = AddSnapshot(car, frame);
                if (replayEvent.snapshotId >= 0) replayEvent.filterFlags |= (int)RCCP_ReplayEventFilter.DamagingImpact;
            }

            buffer.AddEvent(replayEvent);
        }

        int AddSnapshot(RCCP_CarController car, long frame)
        {
            RCCP_DamageData.RCCP_DamageSnapshot snapshot = RCCP_DamageData.CaptureSnapshot(car);
            if (snapshot == null) return -1;

            SnapshotEntry entry = new SnapshotEntry { id = nextSnapshotId++, car = car, frame = frame, snapshot = snapshot, bytes = snapshot.ApproximateBytes };
            snapshots.Add(entry);
            snapshotBytes += entry.bytes;

            // Snapshots of frames the buffer no longer holds are of no use.
            for (int i = snapshots.Count - 1; i >= 0; i--)
                if (snapshots[i].frame < buffer.OldestFrame) RemoveSnapshot(i);

            long budget = (long)((director != null ? director.damageSnapshotBudgetMB : 32f) * 1048576f);
            while (snapshotBytes > budget)
            {
                int victim = -1;
                for (int i = 0; i < snapshots.Count && victim < 0; i++)
                    if (!IsNewestFor(i)) victim = i;

                if (victim < 0)
                {
                    // Only the newest snapshot of each vehicle is left: they stay, over the budget.
                    if (!budgetExceededByFloorWarned)
                    {
                        budgetExceededByFloorWarned = true;
                        Debug.LogWarning("RCCP_ReplayDirector: the newest damage snapshot of each recorded vehicle alone takes " + (snapshotBytes / 1048576f).ToString("F1") + " MB, over the Damage Snapshot Budget of " + (budget / 1048576f).ToString("F1") + " MB. They are kept; raise the budget so older impacts can replay too.");
                    }

                    break;
                }

                RemoveSnapshot(victim);
            }

            return entry.id;
        }

        bool IsNewestFor(int index)
        {
            for (int i = index + 1; i < snapshots.Count; i++)
                if (snapshots[i].car == snapshots[index].car) return false;
            return true;
        }

        void RemoveSnapshot(int index)
        {
            snapshotBytes -= snapshots[index].bytes;
            snapshots.RemoveAt(index);
        }

        /// <summary>The pre-impact snapshot with the id, or null when it was dropped.</summary>
        public RCCP_DamageData.RCCP_DamageSnapshot GetSnapshot(int id)
        {
            for (int i = 0; i < snapshots.Count; i++)
                if (snapshots[i].id == id) return snapshots[i].snapshot;
            return null;
        }

        /// <summary>The frame the snapshot with the id was taken in, or -1 when it was dropped.</summary>
        internal long SnapshotFrame(int id)
        {
            for (int i = 0; i < snapshots.Count; i++)
                if (snapshots[i].id == id) return snapshots[i].frame;
            return -1;
        }

        public int SnapshotCount { get { return snapshots.Count; } }

        public long SnapshotBytes { get { return snapshotBytes; } }

        /// <summary>True while a pre-impact snapshot of the vehicle is kept.</summary>
        public bool HasSnapshotFor(RCCP_CarController car)
        {
            for (int i = 0; i < snapshots.Count; i++)
                if (snapshots[i].car == car) return true;
            return false;
        }

        #endregion

        /// <summary>
        /// Drops what was recorded after the frame (a resume from a replay): snapshots, and runs that started later now
        /// start with the next frame.
        /// </summary>
        public void TruncateAfter(long frame)
        {
            for (int i = snapshots.Count - 1; i >= 0; i--)
                if (snapshots[i].frame > frame) RemoveSnapshot(i);

            for (int s = 0; s < slotFirstFrames.Length; s++)
                if (slotFirstFrames[s] > frame + 1) slotFirstFrames[s] = frame + 1;
        }

        /// <summary>Stops listening to impacts and lets go of the vehicles, props and snapshots.</summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            RCCP_Events.OnRCCPCollisionEnter -= OnCollisionEnter;
            Array.Clear(slots, 0, slots.Length);
            Array.Clear(props, 0, props.Length);
            snapshots.Clear();
            snapshotBytes = 0;
        }
    }
}
