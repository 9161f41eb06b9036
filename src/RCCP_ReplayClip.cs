using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// A saved stretch of a replay: the recorded frames of its vehicles and props, copied out of the replay buffer so it
    /// can be written to a file and played later. Arrays are frame-major: vehicle v of frame f is at f * VehicleCount + v,
    /// its wheel w at (f * VehicleCount + v) * 8 + w, and prop p at f * PropCount + p. Event frames count from the clip's
    /// first frame, and an event's slot is the clip's vehicle index.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_ReplayClip
    {
        /// <summary>
        /// The filterFlags bit of an impact that dented its vehicle (RCCP_ReplayEventFilter.DamagingImpact).
        /// </summary>
        public const int ImpactFlagDamaging = (int)RCCP_ReplayEventFilter.DamagingImpact;

        public string name;
        public string sceneName;
        public long createdUtcTicks;
        public float fixedDeltaTime;
        public int frameCount;
        public string[] vehicleNames;
        public int[] vehicleWheelCounts;
        public int[] vehicleFirstFrame;
        public int[] vehicleLastFrame;
        public string[] propPaths;
        public RCCP_ReplayVehicleFrame[] vehicleFrames;
        public RCCP_ReplayWheelFrame[] wheelFrames;
        public RCCP_ReplayPropFrame[] propFrames;
        public RCCP_ReplayEvent[] events;

        public int VehicleCount { get { return vehicleNames != null ? vehicleNames.Length : 0; } }

        public int PropCount { get { return propPaths != null ? propPaths.Length : 0; } }

        /// <summary>Length in seconds, from the first frame to the last.</summary>
        public float Seconds { get { return frameCount > 1 ? (frameCount - 1) * fixedDeltaTime : 0f; } }
    }
}
