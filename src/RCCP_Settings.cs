/*
 * Holds the project-wide settings as one ScriptableObject asset. The static Instance loads it from
 * Resources on first use and caches it, so every caller shares one object and a value changed at
 * runtime is seen by all readers. The fields set speed units, logging, default and fallback
 * materials, the vehicle audio mixer and how it reacts to slow motion, the names of the vehicle
 * layers, and the player's reflection probe.
 */
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Project-wide settings, one asset named RCCP_Settings in a Resources folder.
    /// </summary>
    [System.Serializable]
    [MovedFrom(true, "", null, null)]
    public class RCCP_Settings : ScriptableObject
    {
        /// <summary>
        /// Unity's overloaded == makes a destroyed or unloaded asset compare equal to null, so the
        /// getter loads the asset again rather than returning a dead reference.
        /// </summary>
        private static RCCP_Settings instance;

        /// <summary>
        /// The settings asset, loaded on first use and cached. A failed load is not cached, so a later access tries
        /// again; null when no asset of this type exists.
        /// </summary>
        public static RCCP_Settings Instance
        {
            get
            {
                // The path is relative to a Resources folder, so the asset is found only at the
                // root of such a folder and only under this exact name.
                if (instance == null)
                    instance = Resources.Load<RCCP_Settings>("RCCP_Settings");

                // Callers get null when the load failed and must check for it before reading any
                // field.
                return instance;
            }
        }

        [Tooltip("Shows speeds in miles per hour instead of kilometres per hour.")]
        public bool useMPH = false;

        [Tooltip("Logs the details of what the vehicle systems do.")]
        public bool verboseLog = false;

        [Tooltip("Material a new decal gets, and the one that replaces a decal material named Default.")]
        public Material defaultDecalMaterial;

        [Tooltip("Material a new neon gets, and the one that replaces a neon material named Default.")]
        public Material defaultNeonMaterial;

        [Tooltip("Drives the player vehicle with the on-screen controls instead of the keyboard or a gamepad.")]
        public bool mobileControllerEnabled = false;

        [Tooltip("The master group of the vehicle audio mixer. Vehicle sounds go to its child group of their category (Engine, Tires, Impacts, Other...); the mixer exposes RCCP_Pitch, volume and the category volumes.")]
        public AudioMixerGroup audioMixer;

        [Tooltip("Lowers the pitch and the volume of the mixer when the time scale drops (slow motion), and pauses the audio when time stops.")]
        public bool audioFollowsTimeScale = true;

        /// <summary>
        /// Range limits only values typed in the inspector; a value set from script is not clamped
        /// by it.
        /// </summary>
        [Tooltip("Sets the lowest mixer pitch in slow motion. The pitch follows the square root of the time scale between these limits.")]
        [Range(0.1f, 1f)]
        public float timeScalePitchMin = 0.5f;

        [Tooltip("Sets the highest mixer pitch in slow motion.")]
        [Range(0.1f, 1f)]
        public float timeScalePitchMax = 1f;

        /// <summary>
        /// At the default of -6 the mixer is 6 dB quieter at a time scale of 0, and the change
        /// eases back to 0 dB as the time scale reaches 1.
        /// </summary>
        [Tooltip("Sets the volume change, in dB, at a time scale of 0. It eases to 0 dB at a time scale of 1.")]
        public float slowMotionVolumeDb = -6f;

        [Tooltip("Silences the mixer while a replay rewinds.")]
        public bool muteWhileRewinding = true;

        [Tooltip("Material of the fake shadow under the vehicles. If empty, the shadow makes one from its shader.")]
        public Material fakeShadowMaterial;

        [Tooltip("Material of the fake headlight beams. If empty, the beams make one from their shader.")]
        public Material lightConeMaterial;

        [Tooltip("Material of the headlights' ground pool quad. If empty, the pool makes one from the beam shader.")]
        public Material lightPoolMaterial;

        [Tooltip("Template material of the headlights' ground pool decal. If empty, the pool uses the quad.")]
        public Material lightPoolDecalMaterial;

        /// <summary>
        /// Layers are kept by name, not by index, so renaming a layer in the project means changing
        /// these strings too.
        /// </summary>
        [Tooltip("Name of the layer of the vehicle bodies.")]
        public string RCCPLayer = "RCCP_Vehicle";

        [Tooltip("Name of the layer of the wheels.")]
        public string RCCPWheelColliderLayer = "RCCP_WheelCollider";

        [Tooltip("Name of the layer of the detachable parts.")]
        public string RCCPDetachablePartLayer = "RCCP_DetachablePart";

        [Tooltip("Renders a reflection probe that follows the player vehicle.")]
        public bool realtimeReflections = true;

        [Tooltip("Sets the resolution of the player's reflection probe. The code rounds it to a power of two between 64 and 512.")]
        public int reflectionResolution = 128;

        /// <summary>
        /// ~0 sets every bit, so by default every layer is selected before the fixed exclusions
        /// apply.
        /// </summary>
        [Tooltip("The layers the player's reflection probe renders. The vehicle, wheel, detachable part, UI and Ignore Raycast layers are always left out.")]
        public LayerMask reflectionCullingMask = ~0;

        [Tooltip("Sets how far the player's reflection probe renders, in meters.")]
        public float reflectionRenderDistance = 100f;

        [Tooltip("How the player's reflection probe spreads a capture over frames.")]
        public ReflectionProbeTimeSlicingMode reflectionTimeSlicing = ReflectionProbeTimeSlicingMode.IndividualFaces;

        /// <summary>
        /// Min applies only in the inspector; a smaller value assigned from script is kept as it
        /// is.
        /// </summary>
        [Tooltip("Sets the real time, in seconds, between two captures of the player's reflection probe.")]
        [Min(0.05f)]
        public float reflectionUpdateInterval = 0.5f;
    }
}
