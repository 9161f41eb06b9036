using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Base of the components that are not part of a vehicle, with short ways to the scene manager and the settings.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_GenericComponent : MonoBehaviour
    {
        /// <summary>
        /// The scene manager (made on first use when the scene has none).
        /// </summary>
        public RCCP_SceneManager RCCPSceneManager => RCCP_SceneManager.Instance;

        /// <summary>
        /// The settings asset, or null when it cannot be loaded.
        /// </summary>
        public RCCP_Settings RCCPSettings => RCCP_Settings.Instance;
    }
}
