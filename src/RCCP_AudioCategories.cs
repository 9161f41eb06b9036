using UnityEngine;

namespace QualeVo {

    /// <summary>
    /// Stable category ordinal and volume-parameter bindings. The exposed
    /// parameter names are a real contract: faders are bound by string name,
    /// and renaming one would silently unbind it. Append new categories at
    /// the end; never reorder or repurpose an ordinal.
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true)]
    public static class RCCP_AudioCategories {

        /// <summary>
        /// Number of RCCP_AudioCategory values.
        /// </summary>
        public const int Count = 7;

        /// <summary>
        /// Indexed by category ordinal, so entry order must follow RCCP_AudioCategory and the
        /// length must stay equal to Count.
        /// </summary>
        static readonly string[] volumeParameters = {
            "RCCP_EngineVolume", // EngineSound
            "RCCP_TiresVolume",  // SkidSound
            "RCCP_ImpactsVolume",// CrashSound
            "RCCP_OtherVolume",  // Brake / NOS / Collision / Effects
            "RCCP_ExhaustVolume",// Exhaust
            "RCCP_TurboVolume",   // Turbo
            "RCCP_ExhaustFireVolume" // ExhaustFire: backfire pops
        };

        /// <summary>
        /// Exposed AudioMixer volume parameter name for an ordinal category, or
        /// null if the ordinal is out of range.
        /// </summary>
        public static string VolumeParameter(RCCP_AudioCategory category) {
            int ordinal = (int)category;
            // Catches casts of undefined enum values, negatives included; callers get null instead
            // of an IndexOutOfRangeException.
            if (ordinal < 0 || ordinal >= volumeParameters.Length)
                return null;
            return volumeParameters[ordinal];
        }

    }

}
