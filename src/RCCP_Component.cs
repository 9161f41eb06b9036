using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace QualeVo
{
    /// <summary>
    /// Implementation marker for components that receive a one-time initialization call with their ROOT vehicle.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public interface IRCCP_Component
    {
        /// <summary>
        /// Called once with the root vehicle, not the GameObject that holds the component.
        /// </summary>
        void Initialize(RCCP_CarController connectedCarController);
    }

    /// <summary>
    /// Components that update themselves from a loadout component.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public interface IRCCP_LoadoutComponent
    {
        /// <summary>
        /// The argument is the loadout component that supplies the values to apply.
        /// </summary>
        void UpdateLoadout(MonoBehaviour component);
    }

    /// <summary>
    /// Upgrade components that receive an initialization call with their vehicle.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public interface IRCCP_UpgradeComponent
    {
        void Initialize(RCCP_CarController connectedCarController);
    }
}
