using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo {
    /// <summary>
    /// The Input System interface asset that holds every RCCP control binding.
    /// The input manager uses it, and the rebind saving saves and loads its binding changes.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_InputActions : ScriptableObject {

        private static RCCP_InputActions instance;                     ///< The cached asset, loaded once from a Resources folder. Access it through the Instance property.

        /// <summary>
        /// The single shared asset, loaded once from a "Resources" folder and cached. A "Resources" folder is any folder named exactly Resources, at any position in the project. The asset has to sit in one of them to be loaded at all.
        /// </summary>
        public static RCCP_InputActions Instance {

            get {

                // A failed load is not cached, so each access retries until the asset is found. A
                // destroyed asset also compares equal to null here.
                if (instance == null)
                    instance = Resources.Load("RCCP_InputActions") as RCCP_InputActions;            //  The file name, without the extension or the path. This has to match the name of the asset file exactly, or the loaded instance is null.

                return instance;

            }

        }

        /// <summary>
        /// Every caller of Instance reaches this same object, so a binding change made through one
        /// caller is seen by all of them.
        /// </summary>
        [Tooltip("The Input System actions asset with all vehicle control bindings. RCCP_InputManager uses this asset, and RCCP_RebindSaveLoad saves and loads the binding changes.")]
        public InputActionAsset inputActions;                          ///< The Input System actions asset. Used by RCCP_InputManager and saved by RCCP_RebindSaveLoad.

    }

}
