using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Base of the UI components, with short ways to the scene manager and the settings. It declares no messages, so
    /// the subclasses keep their own Awake, OnEnable, Update and the others.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_UIComponent : MonoBehaviour
    {
        /// <summary>
        /// The scene manager (made on first use when the scene has none), so it is never null.
        /// </summary>
        public RCCP_SceneManager RCCPSceneManager => RCCP_SceneManager.Instance;

        /// <summary>
        /// The settings asset, or null when it cannot be loaded.
        /// </summary>
        public RCCP_Settings RCCPSettings => RCCP_Settings.Instance;
    }
}
