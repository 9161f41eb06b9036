using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// What the feature lab's entries act on: the player's vehicle, taken again at every use so the entries follow
    /// vehicle switches.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_FeatureLabContext
    {
        /// <summary>
        /// The active player vehicle, or null.
        /// </summary>
        public RCCP_CarController V => RCCP_SceneManager.Instance.activePlayerVehicle;
    }
}
