/*
 * Plain records for replay capture and playback: contact events stamped with a frame and slot,
 * per-frame poses for props, vehicles and wheels, the outcomes a replay start can report, and
 * vehicle state packed into a bit-flag set. The structs hold no logic; callers fill and read them
 * field by field.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    [MovedFrom(true, "", null, null)]
    public struct RCCP_ReplayEvent
    {
        public long frame;
        public int slot;
        public Vector3 localPoint;
        public Vector3 localNormal;
        public Vector3 localImpulse;
        public float relativeVelocity;
        public int filterFlags;
        public int snapshotId;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_ReplayPropFrame
    {
        public Vector3 position;
        public Quaternion rotation;
        public bool present;
    }

    /// <summary>
    /// Started has value 0, so a default or unassigned result reads as Started.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public enum RCCP_ReplayStartResult
    {
        Started,
        NoDirector,
        Multiplayer,
        BufferTooShort,
        AlreadyActive,
        PhotoModeActive,
        LegacyRecorderBusy,
        Failed,
        Pending,
        IncompatibleCapture
    }

    [MovedFrom(true, "", null, null)]
    [Flags]
    public enum RCCP_ReplayVehicleFlags : ushort
    {
        None = 0,
        Present = 1,
        EngineRunning = 2,
        EngineStarting = 4,
        TurboBlowOut = 8,
        CutFuel = 16,
        LaunchControl = 32,
        LowBeam = 64,
        HighBeam = 128,
        IndicatorL = 256,
        IndicatorR = 512,
        IndicatorAll = 1024,
        CanControl = 2048,
        ExternalControl = 4096,
        Shifting = 8192
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_ReplayVehicleFrame
    {
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float throttleP;
        public float brakeP;
        public float steerP;
        public float handbrakeP;
        public float clutchP;
        public float nosP;
        public float throttleV;
        public float brakeV;
        public float steerV;
        public float handbrakeV;
        public float clutchV;
        public float gearInputV;
        public float fuelV;
        public float nosV;
        /// <summary>
        /// Signed, so gear values below zero can be stored; the range is -128 to 127.
        /// </summary>
        public sbyte gear;
        public byte gearState;
        public float engineRPM;
        public float turboPsi;
        public RCCP_ReplayVehicleFlags flags;
    }

    [MovedFrom(true, "", null, null)]
    public struct RCCP_ReplayWheelFrame
    {
        /// <summary>
        /// Bit values for flags below; both set gives 3, and (flags &amp; FlagSkidding) != 0 tests
        /// for skidding.
        /// </summary>
        public const byte FlagGrounded = 1;
        public const byte FlagSkidding = 2;

        public float rpm;
        public float forwardSlip;
        public float sidewaysSlip;
        public float temperature;
        public byte flags;
    }
}
