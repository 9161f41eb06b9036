using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The playing side of the replay director: moves a playhead over a window of the replay buffer and, every physics
    /// step, pins each recorded vehicle's body to its recorded pose and velocity and feeds it the recorded controls, gear
    /// and engine speed, so its own parts (wheels, suspension, engine, sounds) run as they did. Vehicles absent from a
    /// frame are parked out of sight. Recorded impacts dent the vehicles again as the playhead passes them; seeking back
    /// puts the damage from the window's start back first.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_ReplayPlayback
    {
        /// <summary>Impulse (N s) from which an impact shows on the timeline even when it did not dent.</summary>
        const float StrongImpactImpulse = 500f;
        const float ParkDepth = 10000f;

        readonly RCCP_ReplayDirector director;
        readonly RCCP_ReplayBuffer buffer;
        readonly RCCP_ReplayCapture capture;

        readonly bool[] parked;
        readonly int[] appliedImpacts;
        readonly long[] damageUpTo;
        readonly RCCP_DamageData.RCCP_DamageSnapshot[] baseSnapshots;
        // The vehicles' damage when a saved clip started, put back when a seek goes back past an impact.
        RCCP_DamageData.RCCP_DamageSnapshot[] clipBaseSnapshots;

        readonly int[] timelineEvents;
        int timelineCount;

        long windowStart, windowEnd, frame;
        double framePosition;
        float frameScale = 1f;
        bool active;

        public RCCP_ReplayPlayback(RCCP_ReplayDirector director, RCCP_ReplayBuffer buffer, RCCP_ReplayCapture capture)
        {
            this.director = director;
            this.buffer = buffer;
            this.capture = capture;
            int slots = buffer.MaxVehicles;
            parked = new bool[slots];
            appliedImpacts = new int[slots];
            damageUpTo = new long[slots];
            baseSnapshots = new RCCP_DamageData.RCCP_DamageSnapshot[slots];
            timelineEvents = new int[Mathf.Max(1, buffer.EventCount + 64 * Mathf.Max(1, slots))];
        }

        /// <summary>The frame the playhead is on.</summary>
        public long Frame { get { return frame; } }

        /// <summary>The playhead with its fraction between two frames (a clip recorded at another step).</summary>
        public double FramePosition { get { return framePosition; } }

        /// <summary>Frames the playhead moves per physics step: 1 for a live replay, the base step over the clip's step for a clip.</summary>
        public float FrameScale { get { return frameScale; } set { frameScale = value > 0f ? value : 1f; } }

        /// <summary>Set for a saved clip: its damaging impacts carry a flag instead of a snapshot id.</summary>
        public bool ClipMode { get; set; }

        /// <summary>Set while the replay plays backwards.</summary>
        public bool Rewinding { get; set; }

        public long WindowStart { get { return windowStart; } }

        public long WindowEnd { get { return windowEnd; } }

        /// <summary>The vehicle of a slot, or null.</summary>
        public RCCP_CarController SlotVehicle(int slot)
        {
            RCCP_CarController[] slots = capture.Slots;
            return slot >= 0 && slot < slots.Length && slots[slot] != null ? slots[slot] : null;
        }

        /// <summary>True when the slot's current vehicle was there in the frame.</summary>
        public bool IsSlotPresent(int slot, long at)
        {
            if (slot < 0 || slot >= buffer.MaxVehicles || !buffer.Contains(at) || at < capture.SlotFirstFrame(slot)) return false;
            return (buffer.Vehicle(at, slot).flags & RCCP_ReplayVehicleFlags.Present) != 0;
        }

        /// <summary>The slot the camera follows first: the player vehicle's, else the first one present in the window.</summary>
        public int FocusSlot
        {
            get
            {
                RCCP_SceneManager sceneManager = RCCP_SceneManager.Instance;
                int slot = capture.SlotOf(sceneManager != null ? sceneManager.activePlayerVehicle : null);
                if (slot >= 0 && IsSlotPresent(slot, frame)) return slot;
                for (int s = 0; s < buffer.MaxVehicles; s++)
                    if (SlotVehicle(s) != null && IsSlotPresent(s, frame)) return s;
                return slot;
            }
        }

        /// <summary>How many recorded impacts the playback has dented the slot's vehicle with so far.</summary>
        public int AppliedImpacts(int slot)
        {
            return slot >= 0 && slot < appliedImpacts.Length ? appliedImpacts[slot] : 0;
        }

        #region Window

        /// <summary>
        /// A pre-impact snapshot can be the damage base of a replay when it is still kept and was taken within the
        /// stored frames.
        /// </summary>
        public static bool SnapshotUsableAsBase(bool exists, long createdFrame, long firstDamageFrame, long windowStart, long oldestFrame)
        {
            return exists && createdFrame >= oldestFrame;
        }

        /// <summary>
        /// Sets the window to play, from the oldest to the newest frame given: it starts no earlier than the newest cut,
        /// the player vehicle's current run, and any impact whose pre-impact snapshot is gone (the damage before it can no
        /// longer be shown). Returns the window's length in seconds.
        /// </summary>
        public float PrepareWindow(long oldest, long newest)
        {
            oldest = Math.Max(oldest, buffer.OldestFrame);
            newest = Math.Min(newest, buffer.NewestFrame);
            long start = oldest;

            for (long f = newest; f > oldest; f--)
                if (buffer.IsCut(f)) { start = f; break; }

            RCCP_SceneManager sceneManager = RCCP_SceneManager.Instance;
            int playerSlot = capture.SlotOf(sceneManager != null ? sceneManager.activePlayerVehicle : null);
            if (playerSlot >= 0) start = Math.Max(start, capture.SlotFirstFrame(playerSlot));

            int movedPast = 0;
            if (!ClipMode)
            {
                // Each pass can only move the start later, so this ends by the window's end.
                for (bool moved = true; moved && start <= newest;)
                {
                    moved = false;
                    for (int slot = 0; slot < buffer.MaxVehicles && !moved; slot++)
                    {
                        int index = FirstDamagingEvent(slot, start, newest);
                        if (index < 0) continue;
                        RCCP_ReplayEvent first = buffer.EventAt(index);
                        bool exists = capture.GetSnapshot(first.snapshotId) != null;
                        if (SnapshotUsableAsBase(exists, capture.SnapshotFrame(first.snapshotId), first.frame, start, buffer.OldestFrame)) continue;
                        start = first.frame + 1;
                        movedPast++;
                        moved = true;
                    }
                }
            }

            windowStart = Math.Min(start, newest);
            windowEnd = newest;
            if (movedPast > 0 && director != null)
                director.SetStartMessage("The replay starts after " + movedPast + " impact(s) whose damage snapshot was dropped (Damage Snapshot Budget).");

            return Mathf.Max(0f, (windowEnd - windowStart) * buffer.StepSeconds);
        }

        int FirstDamagingEvent(int slot, long from, long to)
        {
            for (int e = 0; e < buffer.EventCount; e++)
            {
                RCCP_ReplayEvent ev = buffer.EventAt(e);
                if (ev.slot == slot && ev.frame >= from && ev.frame <= to && IsDamaging(ev)) return e;
            }

            return -1;
        }

        bool IsDamaging(RCCP_ReplayEvent ev)
        {
            return ClipMode ? (ev.filterFlags & RCCP_ReplayClip.ImpactFlagDamaging) != 0 : ev.snapshotId >= 0;
        }

        #endregion

        #region Begin and end

        /// <summary>
        /// Starts playing at the window's start: each vehicle's damage goes back to the window's start, the timeline's
        /// impacts are gathered, and the first frame is applied.
        /// </summary>
        public void Begin()
        {
            active = true;
            if (ClipMode) clipBaseSnapshots = new RCCP_DamageData.RCCP_DamageSnapshot[buffer.MaxVehicles];

            for (int slot = 0; slot < buffer.MaxVehicles; slot++)
            {
                parked[slot] = false;
                appliedImpacts[slot] = 0;
                damageUpTo[slot] = windowStart;
                baseSnapshots[slot] = null;

                RCCP_CarController car = SlotVehicle(slot);
                if (car == null || car.Damage == null) continue;

                if (ClipMode)
                {
                    clipBaseSnapshots[slot] = RCCP_DamageData.CaptureSnapshot(car);
                    continue;
                }

                int index = FirstDamagingEvent(slot, windowStart, windowEnd);
                if (index < 0) continue;
                baseSnapshots[slot] = capture.GetSnapshot(buffer.EventAt(index).snapshotId);
                if (baseSnapshots[slot] == null) continue;

                // An instant repair first, then the damage from before the window's first dent.
                RCCP.Repair(car);
                RestoreDamage(car, baseSnapshots[slot]);
            }

            BuildTimeline();
            frame = windowStart;
            framePosition = windowStart;
            Apply(frame, 0f, false);
        }

        /// <summary>
        /// Stops playing: the gearboxes and controls go back to the vehicles, and parked vehicles leave their parking.
        /// </summary>
        public void End()
        {
            if (!active) return;
            active = false;

            for (int slot = 0; slot < buffer.MaxVehicles; slot++)
            {
                RCCP_CarController car = SlotVehicle(slot);
                if (car == null) continue;
                if (car.Gearbox != null) car.Gearbox.overrideGear = false;
                if (car.Inputs != null) car.Inputs.replayInputs.Reset();
                parked[slot] = false;
            }

            clipBaseSnapshots = null;
        }

        void BuildTimeline()
        {
            timelineCount = 0;
            for (int e = 0; e < buffer.EventCount && timelineCount < timelineEvents.Length; e++)
            {
                RCCP_ReplayEvent ev = buffer.EventAt(e);
                if (ev.frame < windowStart || ev.frame > windowEnd || SlotVehicle(ev.slot) == null) continue;
                if (ev.localImpulse.magnitude >= StrongImpactImpulse || IsDamaging(ev)) timelineEvents[timelineCount++] = e;
            }
        }

        /// <summary>Impacts on the timeline: strong ones, and the ones that dented a vehicle.</summary>
        public int ImpactCount { get { return timelineCount; } }

        /// <summary>Seconds from the window's start to a timeline impact.</summary>
        public float ImpactTime(int index)
        {
            if (index < 0 || index >= timelineCount) return 0f;
            return (buffer.EventAt(timelineEvents[index]).frame - windowStart) * buffer.StepSeconds;
        }

        /// <summary>The buffer event (index for EventAt) of a timeline impact, or -1.</summary>
        public int ImpactEventIndex(int index)
        {
            return index >= 0 && index < timelineCount ? timelineEvents[index] : -1;
        }

        #endregion

        #region Steps

        /// <summary>
        /// The step's early phase, before the vehicles run: moves the playhead (backwards while rewinding), pins the
        /// vehicles and props to it, dents the vehicles with the impacts it passes, and tells the director when it
        /// reaches an end of the window.
        /// </summary>
        public void EarlyStep()
        {
            if (!active) return;

            // At a window end the step holds its last frame and tells the director, which pauses.
            bool atEnd = !Rewinding && framePosition >= windowEnd, atStart = Rewinding && framePosition <= windowStart;
            if (!atEnd && !atStart) framePosition += Rewinding ? -frameScale : frameScale;
            if (framePosition >= windowEnd) framePosition = windowEnd;
            if (framePosition <= windowStart) framePosition = windowStart;

            frame = (long)Math.Floor(framePosition);
            Apply(frame, (float)(framePosition - frame), Rewinding);
            SyncDamage(Rewinding ? frame : frame + 1, !Rewinding);

            if (atEnd && director != null) director.NotifyReachedEnd();
            else if (atStart && director != null) director.NotifyReachedStart();
        }

        /// <summary>
        /// The step's late phase: what the vehicles' parts decided in the recorded step (the turbo's blow-off).
        /// </summary>
        public void LateStep()
        {
            if (!active) return;

            for (int slot = 0; slot < buffer.MaxVehicles; slot++)
            {
                RCCP_CarController car = SlotVehicle(slot);
                if (car == null || !IsSlotPresent(slot, frame) || car.Engine == null) continue;
                car.Engine.turboBlowOut = (buffer.Vehicle(frame, slot).flags & RCCP_ReplayVehicleFlags.TurboBlowOut) != 0;
            }
        }

        /// <summary>
        /// A step while the replay holds (paused): the vehicles stay on the frame, at rest.
        /// </summary>
        public void HoldStep()
        {
            if (!active) return;
            Apply(frame, (float)(framePosition - frame), false);

            for (int slot = 0; slot < buffer.MaxVehicles; slot++)
            {
                RCCP_CarController car = SlotVehicle(slot);
                if (car == null || parked[slot]) continue;
                car.Rigid.linearVelocity = Vector3.zero;
                car.Rigid.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>
        /// Jumps the playhead to a frame in the window and applies it at once, with the damage the vehicles had then.
        /// </summary>
        public void SeekTo(long target)
        {
            if (!active) return;
            frame = Math.Max(windowStart, Math.Min(windowEnd, target));
            framePosition = frame;
            Apply(frame, 0f, Rewinding);
            SyncDamage(frame, false);
        }

        /// <summary>
        /// Pins every slot's vehicle to the frame (blended toward the next one by the fraction) and every prop to its
        /// nearest recorded pose; vehicles and props absent from the frame are parked.
        /// </summary>
        void Apply(long at, float blend, bool backwards)
        {
            for (int slot = 0; slot < buffer.MaxVehicles; slot++)
            {
                RCCP_CarController car = SlotVehicle(slot);
                if (car == null) continue;

                Rigidbody rb = car.Rigid;
                if (!IsSlotPresent(slot, at))
                {
                    if (!parked[slot])
                    {
                        parked[slot] = true;
                        rb.isKinematic = true;
                        Place(rb, rb.position + Vector3.down * ParkDepth, rb.rotation);
                    }

                    continue;
                }

                if (parked[slot])
                {
                    parked[slot] = false;
                    rb.isKinematic = false;
                }

                RCCP_ReplayVehicleFrame row = buffer.Vehicle(at, slot);
                Vector3 position = row.position, velocity = row.velocity, angular = row.angularVelocity;
                Quaternion rotation = row.rotation;
                if (blend > 0f && IsSlotPresent(slot, at + 1))
                {
                    RCCP_ReplayVehicleFrame next = buffer.Vehicle(at + 1, slot);
                    position = Vector3.Lerp(position, next.position, blend);
                    rotation = Quaternion.Slerp(rotation, next.rotation, blend);
                    velocity = Vector3.Lerp(velocity, next.velocity, blend);
                    angular = Vector3.Lerp(angular, next.angularVelocity, blend);
                }

                Place(rb, position, rotation);
                rb.linearVelocity = backwards ? -velocity : velocity;
                rb.angularVelocity = backwards ? -angular : angular;

                // A frame holds the controls and the gear of the step before it, so the step from this frame takes them
                // from the next one.
                RCCP_ReplayVehicleFrame step = !backwards && IsSlotPresent(slot, at + 1) ? buffer.Vehicle(at + 1, slot) : row;
                Drive(car, row, step, backwards);
            }

            Rigidbody[] props = capture.Props;
            for (int p = 0; props != null && p < props.Length && p < buffer.MaxProps; p++)
            {
                Rigidbody body = props[p];
                if (body == null) continue;

                // Props are recorded on even frames.
                long even = at - (at & 1L);
                if (!buffer.Contains(even) || !buffer.Prop(even, p).present)
                {
                    if (!(body.position.y < -ParkDepth * 0.5f)) Place(body, body.position + Vector3.down * ParkDepth, body.rotation);
                    continue;
                }

                RCCP_ReplayPropFrame row = buffer.Prop(even, p);
                Vector3 position = row.position;
                Quaternion rotation = row.rotation;
                float t = (at - even + blend) * 0.5f;
                if (t > 0f && buffer.Contains(even + 2) && buffer.Prop(even + 2, p).present)
                {
                    position = Vector3.Lerp(position, buffer.Prop(even + 2, p).position, t);
                    rotation = Quaternion.Slerp(rotation, buffer.Prop(even + 2, p).rotation, t);
                }

                Place(body, position, rotation);
            }
        }

        static void Place(Rigidbody rb, Vector3 position, Quaternion rotation)
        {
            rb.position = position;
            rb.rotation = rotation;
            rb.transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// Feeds the vehicle the recorded controls of the step, and holds its gearbox and its engine in the frame's gear
        /// and speed (discrete data comes from the frame the playhead is on).
        /// </summary>
        static void Drive(RCCP_CarController car, RCCP_ReplayVehicleFrame row, RCCP_ReplayVehicleFrame step, bool backwards)
        {
            RCCP_Input input = car.Inputs;
            if (input != null)
            {
                // Rewinding, the wheels roll back with the body: the steering follows the recording, nothing drives
                // or brakes them and the clutch is held open.
                RCCP_Inputs values = input.replayInputs;
                values.throttleInput = backwards ? 0f : step.throttleP;
                values.brakeInput = backwards ? 0f : step.brakeP;
                values.steerInput = step.steerP;
                values.handbrakeInput = backwards ? 0f : step.handbrakeP;
                values.clutchInput = backwards ? 1f : step.clutchP;
                values.nosInput = backwards ? 0f : step.nosP;
            }

            RCCP_Gearbox box = car.Gearbox;
            if (box != null)
            {
                box.overrideGear = true;
                RCCP_Gearbox.CurrentGearState.GearState state = (RCCP_Gearbox.CurrentGearState.GearState)row.gearState;
                box.currentGearState.gearState = state;
                box.currentGear = row.gear;

                // A shift under way is started over each step, so it never ends before the recording says it did.
                box.shiftingNow = false;
                if ((row.flags & RCCP_ReplayVehicleFlags.Shifting) != 0)
                {
                    box.ShiftToGear(state == RCCP_Gearbox.CurrentGearState.GearState.InReverseGear ? -1 : row.gear);
                    box.currentGearState.gearState = state;
                    box.currentGear = row.gear;
                }
            }

            RCCP_Engine engine = car.Engine;
            if (engine != null)
            {
                engine.engineRunning = (row.flags & RCCP_ReplayVehicleFlags.EngineRunning) != 0;
                engine.engineRPM = row.engineRPM;
            }

            car.engineRPM = row.engineRPM;
        }

        #endregion

        #region Damage

        /// <summary>
        /// True when an impact with the impulse (N s) against the object dents the vehicle, by its damage's own rule.
        /// </summary>
        internal static bool WillDent(RCCP_CarController car, GameObject other, float impulse)
        {
            RCCP_Damage damage = car != null ? car.Damage : null;
            if (damage == null || !damage.isActiveAndEnabled || car.Rigid == null) return false;
            if (other != null && (damage.damageFilter.value & (1 << other.layer)) == 0) return false;
            return impulse / Mathf.Max(1f, car.Rigid.mass) >= damage.deformationThreshold;
        }

        /// <summary>
        /// Brings the slots' damage to the state before the impacts of the target frame: each recorded impact up to it
        /// is applied once (with its crash sound when the replay plays through it); going back past a dent first puts the
        /// base (the window's or the clip's start) back and applies the impacts again.
        /// </summary>
        void SyncDamage(long target, bool audible)
        {
            for (int slot = 0; slot < buffer.MaxVehicles; slot++)
            {
                RCCP_CarController car = SlotVehicle(slot);
                if (car == null) continue;

                if (target < damageUpTo[slot])
                {
                    if (!HasDamagingEvent(slot, target, damageUpTo[slot] - 1)) { damageUpTo[slot] = target; continue; }

                    RCCP_DamageData.RCCP_DamageSnapshot start = ClipMode ? (clipBaseSnapshots != null ? clipBaseSnapshots[slot] : null) : baseSnapshots[slot];
                    // Without a base the dents stay as they are, and nothing is applied twice.
                    if (start == null) continue;

                    if (!RestoreDamage(car, start))
                    {
                        // A base that does not fit the vehicle any more is given up; the dents stay.
                        if (ClipMode && clipBaseSnapshots != null) clipBaseSnapshots[slot] = null;
                        else baseSnapshots[slot] = null;
                        if (RCCP_Settings.Instance != null && RCCP_Settings.Instance.verboseLog)
                            Debug.Log("RCCP_ReplayPlayback: the damage snapshot of '" + car.name + "' doesn't match the current rig; its dents stay as they are.");
                        continue;
                    }

                    damageUpTo[slot] = windowStart;
                    audible = false;
                }

                for (int e = 0; e < buffer.EventCount; e++)
                {
                    RCCP_ReplayEvent ev = buffer.EventAt(e);
                    if (ev.slot != slot || ev.frame < damageUpTo[slot] || ev.frame >= target) continue;
                    ApplyRecordedImpact(car, ev, audible);
                    appliedImpacts[slot]++;
                }

                if (target > damageUpTo[slot]) damageUpTo[slot] = target;
            }
        }

        bool HasDamagingEvent(int slot, long from, long to)
        {
            return FirstDamagingEvent(slot, from, to) >= 0;
        }

        /// <summary>
        /// Applies a recorded impact as the live one was: its dent (by the damage's own rule) and, playing through it,
        /// its crash sound.
        /// </summary>
        static void ApplyRecordedImpact(RCCP_CarController car, RCCP_ReplayEvent ev, bool audible)
        {
            Transform t = car.transform;
            if (audible && car.Audio != null)
                car.Audio.PlayCrash(ev.localImpulse.magnitude, t.TransformPoint(ev.localPoint));

            RCCP_Damage damage = car.Damage;
            if (damage == null || !damage.isActiveAndEnabled) return;
            Vector3 point = t.TransformPoint(ev.localPoint);
            Vector3 normal = t.TransformDirection(ev.localNormal);
            Vector3 toCentre = car.Rigid.worldCenterOfMass - point;
            if (normal.sqrMagnitude < 1e-8f) normal = toCentre;
            normal.Normalize();
            if (Vector3.Dot(normal, toCentre) < 0f) normal = -normal;

            float impulse = ev.localImpulse.magnitude;
            float speedChange = impulse / Mathf.Max(1f, car.Rigid.mass);
            float depth = Mathf.Min((speedChange - damage.deformationThreshold) * damage.deformationMultiplier, damage.maximumDamage);
            damage.OnCollision(point, normal, depth, impulse);
        }

        /// <summary>
        /// Puts a damage snapshot back on the vehicle: its dents, sides, wheels and parts. A wheel or part the snapshot
        /// has in place but the vehicle lost is put back by a repair first. False, leaving the vehicle as it is, when the
        /// snapshot was taken of another build of vehicle.
        /// </summary>
        internal static bool RestoreDamage(RCCP_CarController car, RCCP_DamageData.RCCP_DamageSnapshot snapshot)
        {
            RCCP_Damage damage = car.Damage;
            if (damage == null || snapshot == null || !Fits(damage, car, snapshot)) return false;

            RCCP_WheelCollider[] wheels = car.AllWheelColliders;
            RCCP_DetachablePart[] parts = damage.Parts;
            bool repair = false;
            for (int i = 0; i < snapshot.wheelsDetached.Length && i < damage.WheelDetached.Length; i++)
                if (damage.WheelDetached[i] && !snapshot.wheelsDetached[i]) repair = true;
            for (int i = 0; i < snapshot.partsBroken.Length; i++)
                if (parts[i] != null && parts[i].Broken && !snapshot.partsBroken[i]) repair = true;
            if (repair) damage.Repair();

            for (int m = 0; m < snapshot.meshVertices.Length; m++)
                Array.Copy(snapshot.meshVertices[m], damage.damagedMeshData[m].meshVerts, snapshot.meshVertices[m].Length);
            Array.Copy(snapshot.zoneHealth, damage.zoneHealth, snapshot.zoneHealth.Length);

            for (int i = 0; i < snapshot.wheelPositions.Length && i < wheels.Length; i++)
            {
                damage.damagedWheelData[i].wheelPosition = snapshot.wheelPositions[i];
                if (wheels[i] == null) continue;
                if (damage.wheelDamageMode == RCCP_Damage.WheelDamageMode.Physical && !damage.WheelDetached[i])
                    wheels[i].transform.position = car.transform.TransformPoint(snapshot.wheelPositions[i]);
                if (snapshot.wheelsDetached[i] && !damage.WheelDetached[i]) damage.DetachWheel(wheels[i]);
            }

            for (int i = 0; i < snapshot.partStrengths.Length; i++)
            {
                if (parts[i] == null) continue;
                parts[i].strength = snapshot.partStrengths[i];
                if (snapshot.partsBroken[i] && !parts[i].Broken) parts[i].OnCollision(float.MaxValue);
            }

            damage.MarkDamaged();
            damage.deformingNow = true;
            return true;
        }

        static bool Fits(RCCP_Damage damage, RCCP_CarController car, RCCP_DamageData.RCCP_DamageSnapshot snapshot)
        {
            if (damage.damagedMeshData == null || damage.zoneHealth == null || damage.damagedWheelData == null) return false;
            if (snapshot.meshVertices.Length != damage.damagedMeshData.Length || snapshot.zoneHealth.Length != damage.zoneHealth.Length) return false;
            if (snapshot.wheelPositions.Length != damage.damagedWheelData.Length || snapshot.partStrengths.Length != damage.Parts.Length) return false;
            for (int m = 0; m < snapshot.meshVertices.Length; m++)
                if (snapshot.meshVertices[m].Length != damage.damagedMeshData[m].meshVerts.Length) return false;
            return true;
        }

        #endregion
    }
}
