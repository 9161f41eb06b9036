using UnityEngine;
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
        private static RCCP_Settings instance;

        /// <summary>
        /// The settings asset, loaded on first use and cached. A failed load is not cached, so a later access tries
        /// again; null when no asset of this type exists.
        /// </summary>
        public static RCCP_Settings Instance
        {
            get
            {
                if (instance == null)
                    instance = Resources.Load<RCCP_Settings>("RCCP_Settings");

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
    }
}
