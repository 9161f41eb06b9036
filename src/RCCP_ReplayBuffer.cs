using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The replay's memory: a ring of the last frames, each holding one row per vehicle slot (with its wheels) and per
    /// prop, plus a ring of recorded events and the cuts where the recording is not continuous. Frame indices are
    /// absolute and only grow; frame f lives in ring row f modulo the capacity. All arrays are made once, so recording
    /// allocates nothing.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_ReplayBuffer
    {
        readonly int capacity;
        readonly int maxVehicles, maxWheels, maxProps;
        readonly float stepSeconds;

        readonly RCCP_ReplayVehicleFrame[] vehicles;
        readonly RCCP_ReplayWheelFrame[] wheels;
        readonly RCCP_ReplayPropFrame[] props;

        // The frame that owns a cut in each ring row; a row's cut counts only for that very frame, so a cut marked
        // ahead on the next frame survives the eviction of the row's old frame.
        readonly long[] cutFrames;

        readonly RCCP_ReplayEvent[] events;
        int eventStart, eventCount;

        long oldest, next;

        /// <summary>
        /// Makes the buffer. A step of 0 or less takes the current fixed step.
        /// </summary>
        public RCCP_ReplayBuffer(int capacityFrames, int maxVehicles, int maxWheelsPerVehicle, int maxProps, int maxEvents, float stepSeconds)
        {
            capacity = Mathf.Max(1, capacityFrames);
            this.maxVehicles = Mathf.Max(0, maxVehicles);
            maxWheels = Mathf.Max(0, maxWheelsPerVehicle);
            this.maxProps = Mathf.Max(0, maxProps);
            this.stepSeconds = stepSeconds > 0f ? stepSeconds : Time.fixedDeltaTime;

            vehicles = new RCCP_ReplayVehicleFrame[capacity * this.maxVehicles];
            wheels = new RCCP_ReplayWheelFrame[capacity * this.maxVehicles * maxWheels];
            props = new RCCP_ReplayPropFrame[capacity * this.maxProps];
            cutFrames = new long[capacity];
            for (int i = 0; i < capacity; i++) cutFrames[i] = -1;
            events = new RCCP_ReplayEvent[Mathf.Max(1, maxEvents)];
        }

        /// <summary>Frames stored now, at most the capacity.</summary>
        public int Count { get { return (int)(next - oldest); } }

        /// <summary>Seconds each frame stands for.</summary>
        public float StepSeconds { get { return stepSeconds; } }

        public int CapacityFrames { get { return capacity; } }

        public int MaxVehicles { get { return maxVehicles; } }

        public int MaxWheelsPerVehicle { get { return maxWheels; } }

        public int MaxProps { get { return maxProps; } }

        /// <summary>The oldest frame still stored.</summary>
        public long OldestFrame { get { return oldest; } }

        /// <summary>The last frame written, or OldestFrame - 1 while empty.</summary>
        public long NewestFrame { get { return next - 1; } }

        /// <summary>The frame the next BeginFrame claims.</summary>
        public long NextFrame { get { return next; } }

        /// <summary>Bytes of frame and event payload the buffer holds.</summary>
        public long ApproximateBytes
        {
            get
            {
                return (long)vehicles.Length * Unsafe.SizeOf<RCCP_ReplayVehicleFrame>() + (long)wheels.Length * Unsafe.SizeOf<RCCP_ReplayWheelFrame>()
                    + (long)props.Length * Unsafe.SizeOf<RCCP_ReplayPropFrame>() + (long)events.Length * Unsafe.SizeOf<RCCP_ReplayEvent>() + cutFrames.Length * 8L;
            }
        }

        /// <summary>
        /// Claims the next frame, dropping the oldest one (and its events) when the ring is full, and clears its rows.
        /// Returns the frame's index.
        /// </summary>
        public long BeginFrame()
        {
            long frame = next;

            if (next - oldest >= capacity)
            {
                oldest++;
                TrimEvents();
            }

            next++;
            int row = Row(frame);
            if (maxVehicles > 0) Array.Clear(vehicles, row * maxVehicles, maxVehicles);
            if (maxVehicles > 0 && maxWheels > 0) Array.Clear(wheels, row * maxVehicles * maxWheels, maxVehicles * maxWheels);
            if (maxProps > 0) Array.Clear(props, row * maxProps, maxProps);
            return frame;
        }

        /// <summary>True when the frame is stored.</summary>
        public bool Contains(long frame)
        {
            return frame >= oldest && frame < next;
        }

        /// <summary>The vehicle row of a slot in a stored frame.</summary>
        public RCCP_ReplayVehicleFrame Vehicle(long frame, int slot)
        {
            return vehicles[Row(frame) * maxVehicles + slot];
        }

        /// <summary>One wheel row of a slot in a stored frame.</summary>
        public RCCP_ReplayWheelFrame Wheel(long frame, int slot, int wheel)
        {
            return wheels[(Row(frame) * maxVehicles + slot) * maxWheels + wheel];
        }

        /// <summary>The row of a prop in a stored frame.</summary>
        public RCCP_ReplayPropFrame Prop(long frame, int index)
        {
            return props[Row(frame) * maxProps + index];
        }

        internal ref RCCP_ReplayVehicleFrame VehicleRef(long frame, int slot)
        {
            return ref vehicles[Row(frame) * maxVehicles + slot];
        }

        internal ref RCCP_ReplayWheelFrame WheelRef(long frame, int slot, int wheel)
        {
            return ref wheels[(Row(frame) * maxVehicles + slot) * maxWheels + wheel];
        }

        internal ref RCCP_ReplayPropFrame PropRef(long frame, int index)
        {
            return ref props[Row(frame) * maxProps + index];
        }

        /// <summary>Events stored now, oldest first.</summary>
        public int EventCount { get { return eventCount; } }

        public RCCP_ReplayEvent EventAt(int index)
        {
            return events[(eventStart + index) % events.Length];
        }

        /// <summary>
        /// Adds an event; a full ring drops its oldest one. Events are added in frame order.
        /// </summary>
        internal void AddEvent(RCCP_ReplayEvent replayEvent)
        {
            if (eventCount == events.Length)
            {
                eventStart = (eventStart + 1) % events.Length;
                eventCount--;
            }

            events[(eventStart + eventCount) % events.Length] = replayEvent;
            eventCount++;
        }

        /// <summary>
        /// Marks the frame as the start of a new stretch: playback never runs across it. The frame may be the one not
        /// written yet (NextFrame).
        /// </summary>
        public void MarkCut(long frame)
        {
            if (frame < oldest || frame > next) return;
            cutFrames[Row(frame)] = frame;
        }

        /// <summary>True when a stretch starts at the frame.</summary>
        public bool IsCut(long frame)
        {
            return frame >= oldest && frame <= next && cutFrames[Row(frame)] == frame;
        }

        /// <summary>
        /// Drops every frame after the given one, with its events and cuts, so the next frame written follows it.
        /// </summary>
        public void TruncateAfter(long frame)
        {
            if (frame >= next - 1) return;
            if (frame < oldest - 1) frame = oldest - 1;

            for (long f = frame + 1; f < next; f++)
                if (cutFrames[Row(f)] == f) cutFrames[Row(f)] = -1;

            next = frame + 1;

            while (eventCount > 0 && EventAt(eventCount - 1).frame > frame)
                eventCount--;
        }

        void TrimEvents()
        {
            while (eventCount > 0 && events[eventStart].frame < oldest)
            {
                eventStart = (eventStart + 1) % events.Length;
                eventCount--;
            }
        }

        int Row(long frame)
        {
            return (int)(frame % capacity);
        }
    }
}
