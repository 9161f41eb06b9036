using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// The scene's feature lab: an object with an RCCP_FeatureLabUI that the settings open in place of the lab that
    /// their own canvas holds.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RCCP_FeatureLabUI))]
    public class RCCP_FeatureLab : MonoBehaviour
    {
        /// <summary>
        /// The enabled scene lab, or null.
        /// </summary>
        public static RCCP_FeatureLab Instance { get; private set; }

        private void OnEnable()
        {
            Instance = this;
        }

        private void OnDisable()
        {
            if (Instance == this)
                Instance = null;
        }
    }
}
