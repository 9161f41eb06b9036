using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {
    /// <summary>
    /// The list of wheel sets a vehicle can use at runtime.
    /// Each entry holds the wheel prefab that the Wheel Manager uses.
    /// </summary>
    [System.Serializable]
    [MovedFrom(true, "", null, null)]
    public class RCCP_ChangableWheels : ScriptableObject {

        private static RCCP_ChangableWheels instance;                  ///< The cached asset, loaded once from a Resources folder. Access it through the Instance property.

        /// <summary>
        /// The single shared asset, loaded once from a "Resources" folder and cached. A "Resources" folder is any folder named exactly Resources, at any position in the project. The asset has to sit in one of them to be loaded at all.
        /// </summary>
        public static RCCP_ChangableWheels Instance {

            get {

                // Unity's overloaded null check also treats a destroyed asset as missing. A failed
                // load leaves the field null, so every later access tries Resources.Load again
                // instead of caching the failure.
                if (instance == null)
                    instance = Resources.Load("RCCP_ChangableWheels") as RCCP_ChangableWheels;       //  The file name, without the extension or the path. This has to match the name of the asset file exactly, or the loaded instance is null.

                // This can still be null, if no asset with this name exists or if the asset with
                // this name is of another type, because the "as" cast gives null then.
                return instance;

            }

        }

        /// <summary>
        /// One wheel set.
        /// </summary>
        [System.Serializable]
        public class ChangableWheels {

            [Tooltip("The wheel prefab of this wheel set. The Wheel Manager puts a copy of this prefab on each wheel model and sets the WheelCollider radius from the size of the prefab. If the prefab is inactive, the wheels do not change.")]
            public GameObject wheel;                                    ///< The wheel prefab of this wheel set.

        }

        /// <summary>
        /// Saved loadouts keep only an index, so reordering or removing entries changes which wheel
        /// set an old save points to.
        /// </summary>
        [Tooltip("The wheel sets that vehicles can use at runtime. The loadout saves the index of the selected entry. If a saved index is not valid, the vehicle uses the stock wheels.")]
        public ChangableWheels[] wheels;                                ///< The wheel sets. The wheel loadout saves the index of the one that is picked.

    }

}
