using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {
    /// <summary>
    /// The vehicles that ship with the core RCCP package, from a "Resources" folder.
    /// Delete Demo Content From Project copies the first entry into the demo vehicle list.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_PrototypeContent : ScriptableObject {

        private static RCCP_PrototypeContent instance;                 ///< The cached asset, loaded once from a Resources folder. Access it through the Instance property.

        /// <summary>
        /// Min only clamps Inspector edits. Script assignments can still set negative values.
        /// </summary>
        [Min(0f), Tooltip("An identifier number for this asset. No RCCP code reads this value. Keep the default value.")]
        public int instanceId;                                          ///< An extra number you can attach to this asset. No RCCP code reads it.

        /// <summary>
        /// The single shared asset, loaded once from a "Resources" folder and cached. A "Resources" folder is any folder named exactly Resources, at any position in the project. The asset has to sit in one of them to be loaded at all.
        /// </summary>
        public static RCCP_PrototypeContent Instance {

            get {

                // If the asset is missing or has a different type, this stays null and the next
                // access loads again.
                if (instance == null)
                    instance = Resources.Load("RCCP_PrototypeContent") as RCCP_PrototypeContent; //  The file name, without the extension or the path. This has to match the name of the asset file exactly, or the loaded instance is null.

                return instance;

            }

        }

        /// <summary>
        /// Order matters here, because only the entry at index 0 is copied into the demo vehicle
        /// list.
        /// </summary>
        [Tooltip("The prototype vehicle prefabs that ship with core RCCP. Delete Demo Content From Project copies the first entry into the demo vehicle list.")]
        public RCCP_CarController[] vehicles;                          ///< The prototype vehicles. Delete Demo Content From Project copies the first one into the demo vehicle list.

    }

}
