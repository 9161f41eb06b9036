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
    /// Base of the components that live under a vehicle: finds the vehicle they belong to.
    /// </summary>
    [MovedFrom(true, "", null, null)]
    public class RCCP_Component : MonoBehaviour
    {
        private RCCP_CarController carController;

        /// <summary>
        /// The vehicle this component belongs to: the first RCCP_CarController on this object or above it, inactive
        /// included. Looked up on first use and cached, so it works before the vehicle's own Awake.
        /// </summary>
        public RCCP_CarController CarController
        {
            get
            {
                if (carController == null)
                    carController = GetComponentInParent<RCCP_CarController>(true);

                return carController;
            }
        }

        /// <summary>
        /// Subclasses chain to this. It holds no state, so calling it again (as the wheel solver does on a rebuild) is
        /// harmless.
        /// </summary>
        public virtual void OnEnable() { }

        public virtual void OnDisable() { }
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
